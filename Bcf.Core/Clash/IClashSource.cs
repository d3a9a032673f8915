/*
 * Contracts the exporter uses to read clash tests and saved views from the host. It calls
 * GetTests, then EnumerateClashes per selected test, then CreateViewpoint per clash or view,
 * passing its cancellation token; GetDocument and RestoreView are not called by the exporter.
 */
using System.Collections.Generic;
using System.Threading;

namespace Bcf.Core.Clash
{
    public interface IClashSource
    {
        ClashDocumentInfo GetDocument();

        IReadOnlyList<ClashTestInfo> GetTests();

        /// <summary>
        /// The exporter checks the token before handling each yielded clash.
        /// </summary>
        IEnumerable<ClashItem> EnumerateClashes(ClashTestInfo test, CancellationToken cancellationToken);

        // null — у коллизии нет вида; это не ошибка.
        ClashViewpointData CreateViewpoint(ClashItem clash, SnapshotRequest snapshot, CancellationToken cancellationToken);

        void RestoreView();
    }

    public interface ISavedViewpointSource
    {
        IReadOnlyList<SavedViewpointInfo> GetSavedViewpoints();

        /// <summary>
        /// A null result leaves the saved-view topic without a viewpoint.
        /// </summary>
        ClashViewpointData CreateViewpoint(SavedViewpointInfo viewpoint, SnapshotRequest snapshot, CancellationToken cancellationToken);

        void RestoreView();
    }
}
