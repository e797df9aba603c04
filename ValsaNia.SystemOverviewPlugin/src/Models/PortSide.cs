/*
 * Edge of a node, top or bottom, on which a port sits.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

public enum PortSide { Top, Bottom }
