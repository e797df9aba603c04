using ValsaNia.Mac.Controls.AudioComponents.MultiComponent;
using Xunit;

namespace ValsaNia.Windows.Tests;

public class MultiComponentTests
{
    /// <summary>
    /// The multi-component input-selection (and preset) panel offers one choice per input name across the devices: names
    /// are matched ignoring case and spacing, each choice holds every device's own entry and says how many devices have it.
    /// </summary>
    [Fact]
    public void InputsAreMatchedAcrossDevicesByName()
    {
        (string Id, string Name)[] amp1 = [("1", "CD"), ("2", "Tuner"), ("3", " Phono   Stage ")];
        (string Id, string Name)[] amp2 = [("a", "cd"), ("b", "Phono Stage"), ("c", " ")];

        var choices = MatchedSelectionChoiceBuilder.Build([("amp1", amp1), ("amp2", amp2)], source => source.Name);

        Assert.Equal(["CD", "Phono Stage", "Tuner"], choices.Select(choice => choice.DisplayName));
        Assert.Equal("a", choices[0].EntriesByComponentId["amp2"].Id);
        Assert.Equal(["All 2 devices", "All 2 devices", "1 of 2 devices"], choices.Select(choice => choice.CoverageText));
    }
}
