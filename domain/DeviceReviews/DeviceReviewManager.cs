/*
 * Decides whether a device review yields maintenance work. It walks from the review's results to
 * the lists they own, then to those lists' items, across three repositories, and answers from
 * whether any matching item exists.
 */
using Jalrinix.WorkList.ListDefine;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.DeviceManagement.DeviceReviews;

public class DeviceReviewManager : IDeviceReviewManager, ITransientDependency
{
    private readonly IDeviceReviewResultRepository _deviceReviewResultRepository;
    private readonly IListDataRepository _listDataRepository;
    private readonly IListDataItemRepository _listDataItemRepository;

    public DeviceReviewManager(IDeviceReviewResultRepository deviceReviewResultRepository, IListDataRepository listDataRepository,
        IListDataItemRepository listDataItemRepository)
    {
        _deviceReviewResultRepository = deviceReviewResultRepository;
        _listDataRepository = listDataRepository;
        _listDataItemRepository = listDataItemRepository;
    }

    /// <summary>SOP items only: the to-do and fault-review items of the lists are done by the review itself.</summary>
    public async Task<bool> IsMainteabceableAsync(Guid deviceReviewId)
    {
        // List owners are keyed by string ids, so each result id is turned into the text form that
        // DeviceReviewResult.GetEntityId produces.
        var entityIds = (await _deviceReviewResultRepository.GetListAllAsync(deviceReviewId)).Select(x => x.GetEntityId()).ToList();
        var listIds = (await _listDataRepository.GetListAsync(x => x.EntityTypeName == DeviceReviewResult.EntityTypeName && entityIds.Contains(x.EntityId)))
            .Select(x => x.Id).ToList();
        // Only items typed as the result type or its ".UserDefine" variant count. A review with no
        // results gives empty id lists and so false.
        return (await _listDataItemRepository.GetListAsync(x => listIds.Contains(x.ListDataId)
            && (x.EntityTypeName == DeviceReviewResult.EntityTypeName || x.EntityTypeName == DeviceReviewResult.EntityTypeName + ".UserDefine"))).Count > 0;
    }
}
