using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.DeviceMainteabces
{
    public interface IDeviceMainteabceWorkOrderResultManager
    {
        /// <summary>The photos and files bound to a result.</summary>
        Task<List<Attachment>> GetAttachmentsAsync(Guid resultId);
    }

    public class DeviceMainteabceWorkOrderResultManager : IDeviceMainteabceWorkOrderResultManager, ITransientDependency
    {
        private readonly IAttachmentManager _attachmentManager;

        public DeviceMainteabceWorkOrderResultManager(IAttachmentManager attachmentManager)
        {
            _attachmentManager = attachmentManager;
        }

        public Task<List<Attachment>> GetAttachmentsAsync(Guid resultId)
            => _attachmentManager.GetListAsync(typeof(DeviceMainteabceWorkOrderResult).FullName, resultId.ToString());
    }
}
