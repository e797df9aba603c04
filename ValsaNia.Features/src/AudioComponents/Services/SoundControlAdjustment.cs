/*
 * The three ways a sound control can change: increase, decrease or toggle.
 */
namespace ValsaNia.Features.AudioComponents.Services;
internal enum SoundControlAdjustment
{
  Increase,
  Decrease,
  Toggle
}
