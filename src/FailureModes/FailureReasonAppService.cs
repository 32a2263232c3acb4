/*
 * Application service for failure reasons under a failure mode, where each reason has measures
 * that carry attachment files. Create and update keep the code unique within the failure mode,
 * then write the reason and apply the measure changes. Create passes each measure to the manager
 * with new Attachment entities; update creates attachments through the attachment service and
 * links their ids. Reads go through MapTo, which fills each measure's Files with a synchronous
 * attachment lookup. Delete removes the measures before the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AttachmentManagement.Attachments;
using Jalrinix.DeviceManagement.FailureModes.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.FailureModes
{
    /// <summary>
    /// The class policy gates every method; create, edit and delete each need their own permission
    /// as well.
    /// </summary>
    [Authorize("RiskManagement.FailureModes.FailureReasons")]
    public class FailureReasonAppService : DeviceManagementAppService, IFailureReasonAppService
    {
        private readonly IFailureReasonRepository _failureReasons;
        private readonly IAttachmentAppService _attachmentAppService;
        private readonly IFailureReasonMeasureRepository _failureReasonMeasures;
        private readonly IFailureReasonManager _failureReasonManager;

        public FailureReasonAppService(
            IFailureReasonRepository failureReasons,
            IAttachmentAppService attachmentAppService, IFailureReasonMeasureRepository failureReasonMeasures, IFailureReasonManager failureReasonManager)
        {
            _failureReasons = failureReasons;
            _attachmentAppService = attachmentAppService;
            _failureReasonMeasures = failureReasonMeasures;
            _failureReasonManager = failureReasonManager;
        }


        [Authorize("RiskManagement.FailureModes.FailureReasons.Create")]
        public async Task<FailureReasonDto> CreateAsync(CreateFailureReasonDto input)
        {
            // A duplicate code within the same failure mode stops creation before anything is
            // written.
            await CheckCodeExists(input.Code, input.FailureModeId);
            var entity = new FailureReason(GuidGenerator.Create(), input.FailureModeId, input.Reason, input.Code, input.ReasonType);
            // autoSave writes the reason at once, before any measure that points at it is added.
            entity = await _failureReasons.InsertAsync(entity, autoSave: true);
            if (input.FailureReasonMeasureDto != null)
            {
                foreach (var dto in input.FailureReasonMeasureDto)
                {
                    // Each measure holds both the failure mode id and the new reason's id.
                    var failureReasonMeasure = new FailureReasonMeasure(GuidGenerator.Create(), input.FailureModeId, entity.Id, dto.Description);                                                                          

                    // A measure with null or empty FileInfos gets no attachments.
                    var attachments = (dto.FileInfos ?? new()).Select(x => new Attachment(GuidGenerator.Create(), x.FileToken, x.FileName, x.FileType, x.FileSize, x.SortNum, CurrentTenant.Id)).ToList();
                    await _failureReasonManager.AddMeasureAsync(failureReasonMeasure, attachments);
                }
            }

            return MapTo(entity);
        }

        [Authorize("RiskManagement.FailureModes.FailureReasons.Delete")]
        [UnitOfWork]
        public async Task DeleteAsync(Guid id)
        {
            // Measures go first, so no measure is left pointing at a deleted reason.
            await _failureReasonMeasures.DeleteAsync(x => x.FailureReasonId == id, autoSave: true);
            await _failureReasons.DeleteAsync(id, autoSave: true);
        }

        public async Task<FailureReasonDto> GetAsync(Guid id)
        {
            var failureReason = await _failureReasons.GetAsync(id);
            return MapTo(failureReason);
        }

        public async Task<List<FailureReasonDto>> GetListAsync(GetFailureReasonListInput input)
        {
            // Both the failure mode id and the filter text are passed to the repository unchanged.
            var list = await _failureReasons.GetListAsync(input.FailureModeId, input.Filter);
            return list.Select(t => MapTo(t)).ToList();
        }

        [Authorize("RiskManagement.FailureModes.FailureReasons.Edit")]
        public async Task<FailureReasonDto> UpdateAsync(Guid id, UpdateFailureReasonDto input)
        {
            var entity = await _failureReasons.GetAsync(id);
            // The check runs only when the code changes, so saving a reason with its own code does
            // not collide with itself.
            if (input.Code != entity.Code)
            {
                await CheckCodeExists(input.Code, entity.FailureModeId);
            }

            entity.Update(input.Reason, input.Code, input.ReasonType);

            if (input.ReasonMeasureDtos != null)
            {
                foreach (var item in input.ReasonMeasureDtos)
                {
                    // A null or empty Id means a new measure; any other value must parse as a
                    // Guid.
                    if (item.Id.IsNullOrEmpty())
                    {
                        var entityModel = new FailureReasonMeasure(GuidGenerator.Create(), entity.FailureModeId, entity.Id, item.Description);
                        // Each file is created as an attachment first, and only its id is linked
                        // to the measure.
                        foreach (var createAttachmentDto in item.FileInfos ?? new())
                        {
                            var attachment = await _attachmentAppService.CreateAsync(createAttachmentDto);
                            entityModel.SetFile(attachment.Id);
                        }

                        await _failureReasonMeasures.InsertAsync(entityModel);
                    }
                    else
                    {
                        // Guid.Parse throws a FormatException on an id that is not a Guid.
                        var measureId = Guid.Parse(item.Id);
                        // An unknown id is a not-found error.
                        var entityModel = await _failureReasonMeasures.GetAsync(measureId);

                        // A deleted measure has its file links removed before the measure itself
                        // is deleted.
                        if (item.IsDeleted)
                        {
                            entityModel.RemoveAllFile();
                            await _failureReasonMeasures.DeleteAsync(measureId);
                        }
                        else
                        {
                            // A null FileInfos keeps the existing links and adds none; an empty
                            // list clears them all, for example three linked files with FileInfos
                            // = [] leave zero.
                            if (entityModel.FailureMeasureFileRelations != null && item.FileInfos != null)
                            {
                                // The sent files replace all existing file links.
                                entityModel.RemoveAllFile();
                            }

                            foreach (var attachmentDto in item.FileInfos ?? new())
                            {
                                var attachment = await _attachmentAppService.CreateAsync(attachmentDto);
                                entityModel.SetFile(attachment.Id);
                            }

                            // The description is overwritten on every update of an existing
                            // measure.
                            entityModel.SetDescription(item.Description);

                            await _failureReasonMeasures.UpdateAsync(entityModel);
                        }
                    }
                }
            }

            // The reason is saved only after all of its measure changes are applied.
            entity = await _failureReasons.UpdateAsync(entity);

            return MapTo(entity);
        }

        /// <summary>
        /// Pairs the model's measures with the DTO's measures by index, so both lists must have the
        /// same count and order.
        /// </summary>
        private FailureReasonDto MapTo(FailureReason model)
        {
            var dto = ObjectMapper.Map<FailureReason, FailureReasonDto>(model);
            if (model.FailureReasonMeasures != null && model.FailureReasonMeasures.Any())
            {
                for (var i = 0; i < model.FailureReasonMeasures.Count; i++)
                {
                    // The measure collection is copied to a list on each pass, so each step costs
                    // a full copy.
                    var measure = model.FailureReasonMeasures.ToList()[i];
                    if (measure.FailureMeasureFileRelations != null && measure.FailureMeasureFileRelations.Any())
                    {
                        var fileIds = measure.FailureMeasureFileRelations.Select(t => t.FileId);
                        // Blocks on one attachment lookup for each measure that has files, and the
                        // result replaces that DTO measure's Files.
                        dto.FailureReasonMeasures[i].Files = AsyncHelper.RunSync(() => _attachmentAppService.GetListAsync(new GetAttachmentInput()
                        {
                            Ids = fileIds
                        })).Items.ToList();
                    }
                }
            }

            return dto;
        }

        /// <summary>
        /// Any reason in the same failure mode with this code counts as a clash, even the one being
        /// edited, which is why UpdateAsync calls this only when the code changes.
        /// </summary>
        private async Task CheckCodeExists(string code, Guid failureModeId)
        {
            var same = await _failureReasons.FindByCodeAsync(code, failureModeId);
            if (same != null)
            {
                // The message comes from the localized "CodeUnique" text.
                throw new Volo.Abp.UserFriendlyException(L["CodeUnique"]);
            }
        }
    }
}
