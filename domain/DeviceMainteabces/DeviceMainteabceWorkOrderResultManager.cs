/*
 * Stores and lists the attachments of a work order result through the attachment manager, binding
 * each one to the result's full type name and its id as text. Adding first counts the result's
 * existing attachments and passes that count into the new attachment, so the first gets 0 and the
 * next 1. The current tenant is stamped on each new attachment.
 */
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    /// <summary>A result's attachments, bound to (DeviceMainteabceWorkOrderResult's type name, result id).</summary>
    public interface IDeviceMainteabceWorkOrderResultManager
    {
        Task<Attachment> AddAttachmentAsync(Guid resultId, string fileToken, string fileName, string fileType, long fileSize);

        Task<List<Attachment>> GetAttachmentsAsync(Guid resultId);
    }

    public class DeviceMainteabceWorkOrderResultManager : IDeviceMainteabceWorkOrderResultManager, ITransientDependency
    {
        /// <summary>
        /// Computed once, and used both for linking and for listing, so the two lookups use the
        /// same key.
        /// </summary>
        private static readonly string ResultTypeName = typeof(DeviceMainteabceWorkOrderResult).FullName;
        private readonly IAttachmentManager _attachmentManager;
        private readonly IGuidGenerator _guidGenerator;
        private readonly ICurrentTenant _currentTenant;

        public DeviceMainteabceWorkOrderResultManager(IAttachmentManager attachmentManager, IGuidGenerator guidGenerator, ICurrentTenant currentTenant)
        {
            _attachmentManager = attachmentManager;
            _guidGenerator = guidGenerator;
            _currentTenant = currentTenant;
        }

        public async Task<Attachment> AddAttachmentAsync(Guid resultId, string fileToken, string fileName, string fileType, long fileSize)
        {
            var count = (await GetAttachmentsAsync(resultId)).Count;
            return await _attachmentManager.LinkAsync(new Attachment(_guidGenerator.Create(), fileToken, fileName, fileType, fileSize, count, _currentTenant.Id),
                ResultTypeName, resultId.ToString());
        }

        public Task<List<Attachment>> GetAttachmentsAsync(Guid resultId) => _attachmentManager.GetListAsync(ResultTypeName, resultId.ToString());
    }
}
