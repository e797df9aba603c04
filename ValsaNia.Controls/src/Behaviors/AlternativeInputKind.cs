/*
 * Names the two alternative input kinds: mouse and keyboard.
 */
namespace ValsaNia.Controls.Behaviors
{
    public enum AlternativeInputKind
    {
        Mouse,
        Keyboard
    }

}
