namespace ValsaNia.HeosClient.Commands.System;

/// <summary>
/// Command to register or unregister for change events.
/// </summary>
public class RegisterForChangeEventsCommand : HeosCommand
{
    /// <summary>
    /// Sent as "on" or "off" rather than a boolean literal.
    /// </summary>
    private readonly bool _enable;

    public override string CommandGroup => "system";
    public override string CommandName => "register_for_change_events";

    public RegisterForChangeEventsCommand(bool enable)
    {
        _enable = enable;
    }

    /// <summary>
    /// Only the enable flag is sent; no player or other parameter is added.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("enable", _enable ? "on" : "off");
    }
}

/// <summary>
/// Command to get the list of players on the network.
/// </summary>
public class GetPlayersCommand : HeosCommand
{
    /// <summary>
    /// Listing players belongs to the player group even though it is kept with the system commands
    /// and takes no player id.
    /// </summary>
    public override string CommandGroup => "player";
    public override string CommandName => "get_players";
}

/// <summary>
/// Command to check account login status.
/// </summary>
public class CheckAccountCommand : HeosCommand
{
    public override string CommandGroup => "system";
    public override string CommandName => "check_account";
}

/// <summary>
/// Command to sign in to a HEOS account.
/// </summary>
public class SignInCommand : HeosCommand
{
    /// <summary>
    /// Kept as given and sent in plain order un then pw; neither value is checked for null or empty
    /// here.
    /// </summary>
    private readonly string _username;
    private readonly string _password;

    public override string CommandGroup => "system";
    public override string CommandName => "sign_in";

    public SignInCommand(string username, string password)
    {
        _username = username;
        _password = password;
    }

    /// <summary>
    /// Username is yielded before password, so the two parameters reach the command text in that
    /// order.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("un", _username);
        yield return new KeyValuePair<string, string>("pw", _password);
    }
}

/// <summary>
/// Command to sign out of a HEOS account.
/// </summary>
public class SignOutCommand : HeosCommand
{
    public override string CommandGroup => "system";
    public override string CommandName => "sign_out";
}

/// <summary>
/// Command to send a heart beat/keep-alive.
/// </summary>
public class HeartBeatCommand : HeosCommand
{
    public override string CommandGroup => "system";
    public override string CommandName => "heart_beat";
}

/// <summary>
/// Command to reboot the HEOS system.
/// </summary>
public class RebootCommand : HeosCommand
{
    public override string CommandGroup => "system";
    public override string CommandName => "reboot";
}

/// <summary>
/// Command to enable/disable JSON response formatting.
/// </summary>
public class PrettifyJsonResponseCommand : HeosCommand
{
    /// <summary>
    /// Like the change-event command, the flag maps to "on" or "off".
    /// </summary>
    private readonly bool _enable;

    public override string CommandGroup => "system";
    public override string CommandName => "prettify_json_response";

    public PrettifyJsonResponseCommand(bool enable)
    {
        _enable = enable;
    }

    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("enable", _enable ? "on" : "off");
    }
}
