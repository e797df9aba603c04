/*
 * Two device selection modes: by checkbox or by click.
 */
namespace ValsaNia.Controls.General;

public enum DeviceSelectionMode
{
    Checkbox,
    Click
}
