/*
 * Exception raised when the connection to an audio component is lost.
 */
namespace ValsaNia.Contracts.Features.ConnectionManagement;

public class AudioComponentConnectionLostException(string message) : Exception(message);
