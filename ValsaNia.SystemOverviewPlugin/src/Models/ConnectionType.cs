/*
 * Physical or wireless link kinds a connection between components can use.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

public enum ConnectionType { Network, Optical, RCA, HDMI, Wireless, Speaker, USB }
