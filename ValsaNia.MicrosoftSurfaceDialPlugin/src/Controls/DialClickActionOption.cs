/*
 * Pairs a command id with its display text; ToString returns DisplayName, so a list control
 * showing items as strings displays the name, not the id.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Interop;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.MicrosoftSurfaceDialPlugin.Services;
using Microsoft.Extensions.Logging;

namespace ValsaNia.MicrosoftSurfaceDialPlugin.Controls;

internal class DialClickActionOption
{
    public string CommandId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;

    public override string ToString() => DisplayName;
}
