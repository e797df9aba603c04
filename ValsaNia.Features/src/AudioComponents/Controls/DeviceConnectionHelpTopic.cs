/*
 * Lists the device connection platforms that have a help topic.
 */
namespace ValsaNia.Features.AudioComponents.Controls;
public enum DeviceConnectionHelpTopic
{
    BluOS,
    Heos,
    MusicCast
}
