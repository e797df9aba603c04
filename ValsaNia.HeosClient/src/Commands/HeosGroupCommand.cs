namespace ValsaNia.HeosClient.Commands;

/// <summary>
/// Base class for group-related commands that require a group ID.
/// </summary>
public abstract class HeosGroupCommand : HeosCommand
{
    /// <summary>
    /// Gets the group ID for the command.
    /// </summary>
    public long GroupId { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeosGroupCommand"/> class.
    /// </summary>
    /// <param name="groupId">The target group ID.</param>
    protected HeosGroupCommand(long groupId)
    {
        GroupId = groupId;
    }

    /// <summary>
    /// Gets the command parameters including the group ID.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Overrides extending this should yield from base first so gid stays included; the group
        // ID renders as plain digits, e.g. -7 gives "-7".
        yield return new KeyValuePair<string, string>("gid", GroupId.ToString());
    }
}
