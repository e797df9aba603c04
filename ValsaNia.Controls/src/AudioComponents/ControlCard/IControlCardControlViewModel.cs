/*
 * Card control view models attach asynchronously to one audio component and detach again later.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Controls.AudioComponents.ControlCard
{
    public interface IControlCardControlViewModel
    {
        Task Attach(IAudioComponent audioComponent);
        Task Detach();
    }

}
