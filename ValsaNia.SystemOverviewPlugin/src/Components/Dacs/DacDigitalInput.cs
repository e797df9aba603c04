/*
 * Digital input kinds a DAC can take: USB or optical.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Dacs;

public enum DacDigitalInput { Usb, Optical }
