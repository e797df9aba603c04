/*
 * Gives each setup page a fixed integer value, from Welcome 0 to Terms 5.
 */
namespace ValsaNia.Presentation.Setup;

public enum SetupPage {

	Welcome = 0,
	Appearance = 1,
	Licence = 2,
	Devices = 3,
	Startup = 4,
	Terms = 5,

}
