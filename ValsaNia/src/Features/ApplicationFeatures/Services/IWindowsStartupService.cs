/*
 * Reports and changes whether startup with Windows is enabled.
 */
namespace ValsaNia.Features.ApplicationFeatures.Services;

internal interface IWindowsStartupService
{
    bool IsStartupEnabled { get; }

    void SetStartupEnabled(bool enable);
}
