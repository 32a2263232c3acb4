/*
 * Models the causes behind a failure mode and what is done about them. A reason aggregate owns
 * measures, and each measure links to attachment files by id. The file also holds a link from a
 * device to a failure mode, plus repositories and a manager over these types. Measures carry both
 * their reason's id and the mode's id, so they can be found from either. File links are keyed by
 * the measure and file ids together, and SetFile adds at most one link per file.
 * FailureReasonManager stores new attachments first, then the measure that refers to them.
 */
using Jalrinix.AttachmentManagement.Attachments;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.DeviceManagement.FailureModes;

/// <summary>失效原因 of a failure mode, with its measures.</summary>
public class FailureReason : AggregateRoot<Guid>
{
    public virtual Guid FailureModeId { get; protected set; }
    public virtual string Reason { get; protected set; }
    public virtual string Code { get; protected set; }
    public virtual FailureReasonType ReasonType { get; protected set; }
    /// <summary>
    /// Initialized empty. FailureModeManager.CopyAsync iterates it on each reason it reads.
    /// </summary>
    public virtual ICollection<FailureReasonMeasure> FailureReasonMeasures { get; protected set; } = new List<FailureReasonMeasure>();

    protected FailureReason()
    {
    }

    public FailureReason(Guid id, Guid failureModeId, string reason, string code, FailureReasonType reasonType) : base(id)
    {
        FailureModeId = failureModeId;
        // Goes through Update, so construction and later edits set reason, code and type the same
        // way.
        Update(reason, code, reasonType);
    }

    public virtual void Update(string reason, string code, FailureReasonType reasonType)
    {
        Reason = reason;
        Code = code;
        ReasonType = reasonType;
    }
}

/// <summary>措施 against a failure reason, with its files (attachment ids).</summary>
public class FailureReasonMeasure : Entity<Guid>
{
    public virtual Guid FailureModeId { get; protected set; }
    public virtual Guid FailureReasonId { get; protected set; }
    public virtual string Description { get; protected set; }
    public virtual ICollection<FailureMeasureFileRelation> FailureMeasureFileRelations { get; protected set; } = new List<FailureMeasureFileRelation>();

    protected FailureReasonMeasure()
    {
    }

    public FailureReasonMeasure(Guid id, Guid failureModeId, Guid failureReasonId, string description) : base(id)
    {
        FailureModeId = failureModeId;
        FailureReasonId = failureReasonId;
        Description = description;
    }

    public virtual void SetDescription(string description) => Description = description;

    /// <summary>
    /// Uses this measure's Id as the link's measure id, so the Id must already be set, as the
    /// public constructor does. A file id that is already linked is ignored.
    /// </summary>
    public virtual void SetFile(Guid fileId)
    {
        if (FailureMeasureFileRelations.All(x => x.FileId != fileId))
        {
            FailureMeasureFileRelations.Add(new FailureMeasureFileRelation(Id, fileId));
        }
    }

    /// <summary>
    /// Clears every link. A full file replacement is RemoveAllFile followed by SetFile for each id.
    /// </summary>
    public virtual void RemoveAllFile() => FailureMeasureFileRelations.Clear();
}

public class FailureMeasureFileRelation : Entity
{
    public virtual Guid FailureReasonMeasureId { get; protected set; }
    public virtual Guid FileId { get; protected set; }

    protected FailureMeasureFileRelation()
    {
    }

    public FailureMeasureFileRelation(Guid failureReasonMeasureId, Guid fileId)
    {
        FailureReasonMeasureId = failureReasonMeasureId;
        FileId = fileId;
    }

    /// <summary>
    /// There is no single Id: identity is the pair (measure id, file id), which matches SetFile's
    /// one-link-per-file rule.
    /// </summary>
    public override object[] GetKeys() => new object[] { FailureReasonMeasureId, FileId };
}

/// <summary>A failure mode linked to a device (asset) or a space.</summary>
public class DeviceFailureMode : Entity<Guid>, IMultiTenant
{
    public virtual Guid DeviceId { get; protected set; }
    public virtual Guid FailureModeId { get; protected set; }
    public virtual Guid? TenantId { get; protected set; }

    protected DeviceFailureMode()
    {
    }

    /// <summary>
    /// FindAsync on its repository looks up an existing link for the same device and failure mode
    /// pair.
    /// </summary>
    public DeviceFailureMode(Guid id, Guid deviceId, Guid failureModeId, Guid? tenantId) : base(id)
    {
        DeviceId = deviceId;
        FailureModeId = failureModeId;
        TenantId = tenantId;
    }
}

public interface IFailureReasonRepository : IRepository<FailureReason, Guid>
{
    Task<List<FailureReason>> GetListAsync(Guid failureModeId, string filter);
    /// <summary>
    /// Looks up a code within one failure mode's reasons.
    /// </summary>
    Task<FailureReason> FindByCodeAsync(string code, Guid failureModeId);
}

public interface IFailureReasonMeasureRepository : IRepository<FailureReasonMeasure, Guid>
{
}

public interface IDeviceFailureModeRepository : IRepository<DeviceFailureMode, Guid>
{
    Task<DeviceFailureMode> FindAsync(Guid deviceId, Guid failureModeId);
}

public interface IFailureReasonManager
{
    /// <summary>Stores the attachments and the measure that names them.</summary>
    Task AddMeasureAsync(FailureReasonMeasure measure, List<Attachment> attachments);
    Task<List<FailureReason>> GetReasonsAsync(Guid failureModeId);
}

public class FailureReasonManager : IFailureReasonManager, ITransientDependency
{
    private readonly IFailureReasonRepository _failureReasons;
    private readonly IFailureReasonMeasureRepository _failureReasonMeasures;
    private readonly IRepository<Attachment, Guid> _attachments;

    public FailureReasonManager(IFailureReasonRepository failureReasons, IFailureReasonMeasureRepository failureReasonMeasures, IRepository<Attachment, Guid> attachments)
    {
        _failureReasons = failureReasons;
        _failureReasonMeasures = failureReasonMeasures;
        _attachments = attachments;
    }

    public async Task AddMeasureAsync(FailureReasonMeasure measure, List<Attachment> attachments)
    {
        // Each attachment is inserted and linked before the measure is inserted. An empty list
        // yields a measure with no files, and a repeated attachment id is linked only once.
        foreach (var attachment in attachments)
        {
            await _attachments.InsertAsync(attachment);
            measure.SetFile(attachment.Id);
        }
        // autoSave true asks the repository to save at once; the attachment inserts above pass no
        // such flag.
        await _failureReasonMeasures.InsertAsync(measure, autoSave: true);
    }

    /// <summary>
    /// Passes a null filter through to the repository.
    /// </summary>
    public Task<List<FailureReason>> GetReasonsAsync(Guid failureModeId) => _failureReasons.GetListAsync(failureModeId, null);
}
