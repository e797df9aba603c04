/*
 * Lets control card view models be handled alike through the definition each exposes.
 */
namespace ValsaNia.Presentation.ControlCards;

public interface IControlCardViewModel {
	ControlCardDefinition Definition { get; }
}
