using System;
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.ErrorHandling;

/// <summary>
/// Host-app service that retains a short history of operations that failed by being
/// caught and handled in place — i.e. failures the <see cref="IGlobalExceptionHandler"/>
/// never sees because nothing lets them escape.
/// </summary>
/// <remarks>
/// Code that swallows an exception for graceful degradation (a discovered device that
/// stops answering and simply does not return, say) would otherwise leave no trace at all.
/// Such code calls <see cref="ReportFailure"/> from its catch block without rethrowing, so
/// the failure stays invisible to the user while remaining available for the user to act on.
/// </remarks>
public interface IOperationFailureTracker
{
    /// <summary>Failures recorded this session, most recent first.</summary>
    IReadOnlyList<OperationFailureRecord> RecentFailures { get; }

    /// <summary>Number of failures recorded since the user last viewed them.</summary>
    int UnseenCount { get; }

    /// <summary>Raised whenever a failure is recorded or the unseen count is cleared.</summary>
    event EventHandler Changed;

    /// <summary>Records a failure that was handled in place and never reached the user.</summary>
    void ReportFailure(string description);

    /// <summary>Marks every recorded failure as seen, clearing the unseen indicator.</summary>
    void MarkAllSeen();
}
