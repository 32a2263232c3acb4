/*
 * Payload passed from the publish handler to the maintenance job through the background job queue.
 */
using System;

namespace Jalrinix.DeviceManagement.DeviceReviews
{
    public class DeviceReviewToMainteabceJobArgs
    {
        public Guid DeviceReviewId { get; set; }

        public Guid? DefaultOrganizationUnitId { get; set; }

        public Guid? TenantId { get; set; }


    }
}
