/*
 * Copies failure modes from a product's template tree onto the product's own tree. ExecuteAsync
 * switches to the tenant given in the args, then loads the product, its template, the template's
 * tree and the product's tree. It pairs each product tree node with the template node it was made
 * from through FromProductTreeId. For each pair, the helper turns both nodes into an entity type
 * name and id, and the failure mode manager copies from the template pair to the node pair. The
 * whole run sits in one unit of work.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.DeviceManagement.Products;
using Jalrinix.DeviceManagement.ProductTemplates;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Jalrinix.DeviceManagement.FailureModes
{
    public class CreateFailureModeByProductJob: AsyncBackgroundJob<CreateFailureModeByProductJobArgs>,
        ITransientDependency
    {
        private readonly IProductRepository _productRepository;
        private readonly IProductTreeRepository _productTreeRepository;
        private readonly IProductTemplateRepository _productTemplateRepository;
        private readonly IProductTreeTemplateRepository _productTreeTemplateRepository;
        private readonly IFailureModeManager _failureModeManager;
        private readonly FailureModeEntityTypeHelper _failureModeEntityTypeHelper;
        public ICurrentTenant CurrentTenant { get; set; }
        
        public CreateFailureModeByProductJob(IProductRepository products,
            IProductTreeRepository productTrees,
            IFailureModeManager failureModeManager,
            FailureModeEntityTypeHelper failureModeEntityTypeHelper,
            IProductTreeTemplateRepository productTreeTemplates,
            IProductTemplateRepository productTemplates)
        {
            _productRepository = products;
            _productTreeRepository = productTrees;
            _failureModeManager = failureModeManager;
            _failureModeEntityTypeHelper = failureModeEntityTypeHelper;
            _productTreeTemplateRepository = productTreeTemplates;
            _productTemplateRepository = productTemplates;
        }

        [UnitOfWork]
        public override async Task ExecuteAsync(CreateFailureModeByProductJobArgs args)
        {
            // Everything below runs inside this tenant scope, so repository queries work against
            // the job's tenant rather than the worker's ambient one. The scope ends with the using
            // block.
            using (CurrentTenant.Change(args.TenantId))
            { 
                var product = await _productRepository.FindAsync(args.ProductId);
                // A missing product, or one with no tree or no template, ends the job quietly with
                // nothing copied. This also keeps the .Value reads below from ever meeting a null.
                if (product == null || product.TreeId == null ||product.ProductTemplateId==null )
                {
                    return;
                }
                //找到根节点对应模板
                var productTemplate = await _productTemplateRepository.GetAsync(product.ProductTemplateId.Value);
                //找到模板的树结构
                var productTemplateTrees = await _productTreeTemplateRepository.GetWithChildrenAsync(productTemplate.ProductTreeTemplateId);
            
                //应用到产品树
                var productTrees = await _productTreeRepository.GetWithChildrenAsync(product.TreeId.Value);
                //应用到树上
                foreach (var tree in productTrees)
                {
                    // A node whose FromProductTreeId matches no node of the template tree, for
                    // example a node where it is null, gets no pair and is skipped.
                    var  treeTemplate=productTemplateTrees.FirstOrDefault(x => x.Id == tree.FromProductTreeId);
                    if (treeTemplate != null)
                    {
                        // The template node and the product node are each resolved to a type name
                        // and id pair. CopyAsync then takes the source pair first and the target
                        // pair second.
                        var templateEntityType=await _failureModeEntityTypeHelper.SetEntityType(FailureObject.ProductTreeTemplate,treeTemplate.Id);
                        var entityType=await _failureModeEntityTypeHelper.SetEntityType(FailureObject.ProductTree,tree.Id);
                        //复制
                        
                        await _failureModeManager.CopyAsync(templateEntityType.EntityTypeName,templateEntityType.EntityId,entityType.EntityTypeName, entityType.EntityId);
                    }
                }
            }

        }
    }

    /// <summary>
    /// Job payload. ProductId picks the product whose tree receives the copies, and TenantId, which
    /// may be null, is the tenant the job runs under.
    /// </summary>
    public class CreateFailureModeByProductJobArgs
    {
        public Guid ProductId { get; set; }
        
        public Guid? TenantId { get; set; }
    }
}
