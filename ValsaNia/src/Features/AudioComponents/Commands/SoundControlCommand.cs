using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

/// <summary>
/// Base for the fixed amplifier hotkey commands: each subclass supplies only an id, a display name,
/// a control type and an adjustment, and the rest is derived here.
/// </summary>
internal abstract class AmplifierSoundControlCommand : IHotkeyCommand
{
    private string _id;
    private string _name;
    private SoundControlCommonType _type;
    private SoundControlAdjustment _adjustment;

    protected AmplifierSoundControlCommand(string id, string name, SoundControlCommonType type, SoundControlAdjustment adjustment)
    {
        _id = id;
        _name = name;
        _type = type;
        _adjustment = adjustment;
    }

    public string Id => _id;
    /// <summary>
    /// The key is the id with "HotKey" appended, e.g. "IncreaseAmplifierBass" gives
    /// "IncreaseAmplifierBassHotKey", so renaming an id also changes its key.
    /// </summary>
    public string Key => _id + "HotKey";
    public string DisplayName => _name;
    public string CategoryDisplayName => "Amplifier sound controls";
    /// <summary>
    /// No default binding; these commands only get a hotkey once the user assigns one.
    /// </summary>
    public Hotkey? DefaultHotkey => null;
    internal SoundControlCommonType CommonType => _type;
    internal SoundControlAdjustment Adjustment => _adjustment;
}

internal sealed class IncreaseAmplifierBassCommand : AmplifierSoundControlCommand
{
    public IncreaseAmplifierBassCommand()
        : base("IncreaseAmplifierBass", "Increase bass", SoundControlCommonType.Bass,
            SoundControlAdjustment.Increase)
    {
    }
}

internal sealed class DecreaseAmplifierBassCommand : AmplifierSoundControlCommand
{
    public DecreaseAmplifierBassCommand()
        : base("DecreaseAmplifierBass", "Decrease bass", SoundControlCommonType.Bass,
            SoundControlAdjustment.Decrease)
    {
    }
}

internal sealed class IncreaseAmplifierTrebleCommand : AmplifierSoundControlCommand
{
    public IncreaseAmplifierTrebleCommand()
        : base("IncreaseAmplifierTreble", "Increase treble", SoundControlCommonType.Treble,
            SoundControlAdjustment.Increase)
    {
    }
}

internal sealed class DecreaseAmplifierTrebleCommand : AmplifierSoundControlCommand
{
    public DecreaseAmplifierTrebleCommand()
        : base("DecreaseAmplifierTreble", "Decrease treble", SoundControlCommonType.Treble,
            SoundControlAdjustment.Decrease)
    {
    }
}

internal sealed class IncreaseAmplifierBalanceCommand : AmplifierSoundControlCommand
{
    public IncreaseAmplifierBalanceCommand()
        : base("IncreaseAmplifierBalance", "Increase balance", SoundControlCommonType.Balance,
            SoundControlAdjustment.Increase)
    {
    }
}

internal sealed class DecreaseAmplifierBalanceCommand : AmplifierSoundControlCommand
{
    public DecreaseAmplifierBalanceCommand()
        : base("DecreaseAmplifierBalance", "Decrease balance", SoundControlCommonType.Balance,
            SoundControlAdjustment.Decrease)
    {
    }
}

internal sealed class ToggleAmplifierToneControlsCommand : AmplifierSoundControlCommand
{
    public ToggleAmplifierToneControlsCommand()
        : base("ToggleAmplifierToneControls", "Toggle tone controls", SoundControlCommonType.ToneControls,
            SoundControlAdjustment.Toggle)
    {
    }
}

// ValsaNia.Features builds its own SoundControlCommandHandler; this repeat is compiled by neither program.
#if !VALSANIA_FEATURES
/// <summary>
/// One handler serves every concrete amplifier command, because dispatch is by the concrete command
/// type; a new subclass also needs its own ICommandHandler entry and Handle overload here.
/// </summary>
internal sealed class SoundControlCommandHandler : ICommandHandler<IncreaseAmplifierBassCommand>,
    ICommandHandler<DecreaseAmplifierBassCommand>, ICommandHandler<IncreaseAmplifierTrebleCommand>,
    ICommandHandler<DecreaseAmplifierTrebleCommand>, ICommandHandler<IncreaseAmplifierBalanceCommand>,
    ICommandHandler<DecreaseAmplifierBalanceCommand>, ICommandHandler<ToggleAmplifierToneControlsCommand>
{
    private readonly SoundControlAdjustmentService _soundControls;

    public SoundControlCommandHandler(SoundControlAdjustmentService soundControls)
    {
        _soundControls = soundControls;
    }

    public Task<IOperationResult?> Handle(IncreaseAmplifierBassCommand command) => Adjust(command);
    public Task<IOperationResult?> Handle(DecreaseAmplifierBassCommand command) => Adjust(command);
    public Task<IOperationResult?> Handle(IncreaseAmplifierTrebleCommand command) => Adjust(command);
    public Task<IOperationResult?> Handle(DecreaseAmplifierTrebleCommand command) => Adjust(command);
    public Task<IOperationResult?> Handle(IncreaseAmplifierBalanceCommand command) => Adjust(command);
    public Task<IOperationResult?> Handle(DecreaseAmplifierBalanceCommand command) => Adjust(command);
    public Task<IOperationResult?> Handle(ToggleAmplifierToneControlsCommand command) => Adjust(command);

    /// <summary>
    /// Only the common type and the adjustment reach the service, which applies them to whichever
    /// amplifier is active at call time.
    /// </summary>
    private async Task<IOperationResult?> Adjust(AmplifierSoundControlCommand command)
    {
        IOperationResult result = await _soundControls.AdjustActiveAmplifier(command.CommonType, command.Adjustment);
        return result;
    }
}
#endif
