/*
 * Panel control view models attach asynchronously to a read-only list of audio components, then
 * detach.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValsaNia.Controls.AudioComponents.MultiComponent;

public interface IMultiComponentPanelControlViewModel
{
    Task Attach(IReadOnlyList<IAudioComponent> components);
    Task Detach();
}
