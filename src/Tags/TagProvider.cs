/*
 * Looks up tags by id through a distributed cache, keyed by the id's string form, and calls the
 * tag app service only on a cache miss. The batch lookup always goes straight to the service and
 * neither reads nor fills that cache.
 */
using Abp.TagManagement.Tagging;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using System;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jalrinix.DeviceManagement.Tags;

public class TagProvider : ITransientDependency
{
    public ILogger<TagProvider> Logger { get; set; }
    protected IDistributedCache<TagDto> Tags { get; }
    private readonly ITagAppService _tagAppService;
    public TagProvider(
        ITagAppService tagAppService,
        IDistributedCache<TagDto> distributedCache)
    {
        // Starts as a no-op logger, so logging works before a real logger is assigned to the
        // public property.
        Logger = NullLogger<TagProvider>.Instance;
        _tagAppService = tagAppService;
        Tags = distributedCache;
    }

    public async Task<TagDto> GetAsync(Guid id)
    {
        //从分布式缓存获取数据，如果找不到，则通过func委托获取数据源并缓存
        return await Tags.GetOrAddAsync(
            id.ToString(),
            async () =>
            {
                // On a miss, a failure in the service call is logged, and the caller gets null
                // rather than an exception.
                try
                {
                    return await _tagAppService.GetAsync(id);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    return null;
                }
            }
        );
    }

    public async Task<List<TagDto>> GetTagListAsync(params Guid[] ids)
    {
        // All ids go to the service in one request; calling with no arguments sends an empty
        // array.
        return (await _tagAppService.GetListAsync(new GetTagListInput { Ids = ids })).Items.ToList();
    }
}
