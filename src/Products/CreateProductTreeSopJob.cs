/*
 * Background job that runs CopySopAsync for one product inside a unit of work, under the tenant
 * stored in its arguments so tenant-filtered reads and writes go to that tenant.
 */
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.Products
{
    public class CreateProductTreeSopJob : AsyncBackgroundJob<CreateProductTreeSopJobArgs>, ITransientDependency
    {
        private readonly IProductTreeAppService _productTreeAppService;

        public ICurrentTenant CurrentTenant { get; set; }

        public CreateProductTreeSopJob(IProductTreeAppService productTreeAppService)
        {
            _productTreeAppService = productTreeAppService;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(CreateProductTreeSopJobArgs args)
        {
            // The tenant switch lasts only for the using block; a null TenantId runs the copy as
            // the host.
            using (CurrentTenant.Change(args.TenantId))
            {
                await _productTreeAppService.CopySopAsync(args.ProductId);
            }
        }
    }
}
