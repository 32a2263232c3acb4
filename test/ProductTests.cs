/*
 * Exercises the product, product-template, category, level and product-tree services end to end
 * through DeviceManagementHostFactory. The factory posts service and method calls over HTTP, runs
 * queued background jobs on demand and can resolve services in process. Several tests build a
 * template whose root has one child node, make products from it, then read the products' trees,
 * SOP lists and failure modes back to check what was copied. Calls expected to fail go through
 * PostAsync so their status code can be checked. Failure modes are written and read through
 * IFailureModeRepository inside the host.
 */
using System.Net;
using System.Text.Json;
using Jalrinix.DeviceManagement.FailureModes;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    /// <summary>
    /// xUnit creates one DeviceManagementHostFactory for the whole class, so every test here talks
    /// to the same host instance.
    /// </summary>
    public class ProductTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public ProductTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// Every reply is read as a JsonElement, so fields are addressed by their JSON names, such
        /// as "productTreeTemplateId" or "treeId", rather than through typed result classes.
        /// </summary>
        private Task<JsonElement> CallAsync(string service, string method, object body) => _host.CallAsync<JsonElement>(service, method, body);

        /// <summary>
        /// Reads a GUID property, "id" unless another name is given. A reply without the field
        /// makes GetProperty throw, and a value that is not a GUID string makes GetGuid throw, so
        /// such replies fail the test with an exception rather than an assertion.
        /// </summary>
        private static Guid Id(JsonElement e, string name = "id") => e.GetProperty(name).GetGuid();

        /// <summary>A template "name" whose root has one child node; returns (template, root, child).</summary>
        private async Task<(Guid Template, Guid Root, Guid Child)> CreateTemplateAsync(string name)
        {
            // The Create reply carries both the template id and productTreeTemplateId, the id of
            // the root node of the template's tree; the child created next hangs under that root.
            var template = await CallAsync("ProductTemplate", "Create", new { input = new { ProductName = name, ProductNumber = name + "-01", PositionNumber = "A1" } });
            var root = Id(template, "productTreeTemplateId");
            // The child node gets one optional device version. The first test later expects that
            // version's brand on the product's copy of the node.
            var child = await CallAsync("ProductTreeTemplate", "Create", new { input = new { NodeName = "电机", ParentId = root, OptionalDeviceVersionDtos = new[] { new { DeviceName = "电机", DeviceBrand = "西门子", DeviceVersion = "1LE1" } } } });
            return (Id(template), root, Id(child));
        }

        /// <summary>
        /// One page of at most ten products made from the given template, enough for the one or two
        /// instances these tests create.
        /// </summary>
        private Task<JsonElement> ProductsOfAsync(Guid templateId) => CallAsync("Product", "GetList", new { input = new { ProductTemplateId = templateId, MaxResultCount = 10 } });

        /// <summary>
        /// Failure modes are looked up by owner type name and owner id as a string. This matches
        /// how the tests build them, with nameof(FailureObject...) and Guid.ToString(). The lookup
        /// runs inside the host's service provider, not over HTTP.
        /// </summary>
        private Task<List<FailureMode>> FailureModesAsync(string type, Guid owner)
            => _host.InProcessAsync(sp => sp.GetRequiredService<IFailureModeRepository>().GetListAllAsync(type, owner.ToString()));

        [Fact]
        public async Task A_product_made_from_a_template_gets_its_SOP_lists_and_failure_modes_from_the_jobs()
        {
            // The root id is not needed here; only the template and its child are used.
            var (template, _, child) = await CreateTemplateAsync("泵组");
            // An SOP list is attached to the template's child before any product exists. Its one
            // item carries one attachment token, so the token can be traced to the product's copy
            // of the node.
            await CallAsync("ProductTreeTemplate", "CreateSop", new
            {
                input = new
                {
                    List = new { Name = "日常点检", ProductTreeTemplateId = child },
                    Items = new[] { new { Name = "看油位", Sort = 1, Attachments = new[] { new { FileToken = "tok-1", FileName = "油位.png", FileType = "png", FileSize = 10 } } } }
                }
            });
            // The failure mode is written straight to the repository, owned by the template child
            // under the ProductTreeTemplate type name and DeviceManagementHostFactory.TenantId. It
            // is later expected on the product node under the ProductTree type with the same code,
            // FM01.
            await _host.InProcessAsync(sp => sp.GetRequiredService<IFailureModeRepository>()
                .InsertAsync(new FailureMode(Guid.NewGuid(), "轴承磨损", "振动", "FM01", nameof(FailureObject.ProductTreeTemplate), child.ToString(), DeviceManagementHostFactory.TenantId)));

            // Two instances are requested. The copied SOPs and failure modes are checked only
            // after RunJobsAsync, which is expected to report four jobs for these two instances.
            await CallAsync("ProductTemplate", "CreateInstance", new { id = template, input = new { Number = 2 } });
            Assert.Equal(4, await _host.RunJobsAsync());

            var products = await ProductsOfAsync(template);
            Assert.Equal(2, products.GetProperty("totalCount").GetInt64());
            // The test picks the product named 泵组◇2 out of the two made from template 泵组.
            var product = products.GetProperty("items").EnumerateArray().Single(x => x.GetProperty("productName").GetString() == "泵组◇2");
            // GetListSameLevelAll returns the product's tree as one flat array. The expected order
            // is the root first, then the child, and the root node carries the product's name.
            var nodes = (await CallAsync("ProductTree", "GetListSameLevelAll", new { treeId = Id(product, "treeId") })).GetProperty("items");
            Assert.Equal(new[] { "泵组◇2", "电机" }, nodes.EnumerateArray().Select(x => x.GetProperty("nodeName").GetString()));
            var node = nodes[1];
            // fromProductTreeId links the copied node back to the template node it was made from,
            // so it must equal the template child's id.
            Assert.Equal(child, Id(node, "fromProductTreeId"));
            Assert.Equal("西门子", node.GetProperty("optionalDeviceVersions")[0].GetProperty("deviceBrand").GetString());

            // The SOP list, its item and the attachment token are all expected on the product
            // node.
            var sops = (await CallAsync("ProductTree", "GetSops", new { input = new { ProductTreeId = Id(node) } })).GetProperty("items");
            Assert.Equal("日常点检", sops[0].GetProperty("list").GetProperty("name").GetString());
            Assert.Equal("tok-1", sops[0].GetProperty("items")[0].GetProperty("attachments")[0].GetProperty("fileToken").GetString());
            // The copied failure mode is owned by the product node, so it is looked up with the
            // ProductTree type and the node's id. Assert.Single also shows it was copied only
            // once.
            Assert.Equal("FM01", Assert.Single(await FailureModesAsync(nameof(FailureObject.ProductTree), Id(node))).Code);
        }

        [Fact]
        public async Task A_changed_template_marks_its_products_and_the_sync_adds_the_missing_nodes_and_failure_modes()
        {
            var (template, root, child) = await CreateTemplateAsync("风机");
            // The product is made and its jobs run before the template changes, so the nodes added
            // below can reach it only through a sync.
            await CallAsync("ProductTemplate", "CreateInstance", new { id = template, input = new { Number = 1 } });
            await _host.RunJobsAsync();
            // Adding nodes to the template after instancing marks the product: isUpdate becomes
            // true and its first update state reads 2.
            var gearbox = Id(await CallAsync("ProductTreeTemplate", "Create", new { input = new { NodeName = "齿轮箱", ParentId = root } }));
            await CallAsync("ProductTreeTemplate", "Create", new { input = new { NodeName = "齿轮", ParentId = gearbox } });

            var product = (await ProductsOfAsync(template)).GetProperty("items")[0];
            Assert.True(product.GetProperty("isUpdate").GetBoolean());
            Assert.Equal(2, product.GetProperty("productUpdateStates")[0].GetInt32());

            // Action 2 is the sync that copies the missing nodes. Both the gearbox and its child
            // gear are expected under the product root afterwards.
            await CallAsync("Product", "SyncProductTree", new { input = new { ProductId = Id(product), Action = 2 } });
            // GetListAll returns a nested tree, a root with children arrays, unlike the flat
            // GetListSameLevelAll.
            var tree = await CallAsync("ProductTree", "GetListAll", new { treeId = Id(product, "treeId") });
            var added = tree.GetProperty("children").EnumerateArray().Single(x => x.GetProperty("nodeName").GetString() == "齿轮箱");
            Assert.Equal("齿轮", added.GetProperty("children")[0].GetProperty("nodeName").GetString());

            // A new failure mode is added to the template's motor node after the node sync, so
            // only the next syncs can copy it.
            await _host.InProcessAsync(sp => sp.GetRequiredService<IFailureModeRepository>()
                .InsertAsync(new FailureMode(Guid.NewGuid(), "过热", "停机", "FM02", nameof(FailureObject.ProductTreeTemplate), child.ToString(), DeviceManagementHostFactory.TenantId)));
            // Action 1 is called twice and the runner is expected to report two jobs. The motor
            // then holds a single failure mode, so repeating the sync does not copy FM02 a second
            // time.
            await CallAsync("Product", "SyncProductTree", new { input = new { ProductId = Id(product), Action = 1 } });
            await CallAsync("Product", "SyncProductTree", new { input = new { ProductId = Id(product), Action = 1 } });
            Assert.Equal(2, await _host.RunJobsAsync());
            // The motor's id comes from the tree read before the failure-mode sync; this lookup
            // depends on node ids staying the same across syncs.
            var motor = tree.GetProperty("children").EnumerateArray().Single(x => x.GetProperty("nodeName").GetString() == "电机");
            Assert.Single(await FailureModesAsync(nameof(FailureObject.ProductTree), Id(motor)));
        }

        [Fact]
        public async Task The_disposal_sync_gives_the_product_nodes_the_SOP_lists_added_to_the_template_once()
        {
            var (template, _, child) = await CreateTemplateAsync("冷却风机");
            // Creates a one-item SOP list on the template child and uses the list name as the
            // attachment token, so each list's attachment can be told apart.
            Task TemplateSopAsync(string name) => CallAsync("ProductTreeTemplate", "CreateSop", new
            {
                input = new { List = new { Name = name, ProductTreeTemplateId = child }, Items = new[] { new { Name = "测温", Sort = 1, Attachments = new[] { new { FileToken = name, FileName = "a.png", FileType = "png", FileSize = 1 } } } } }
            });
            // This first list exists before instancing and is copied by the instance jobs. The
            // second list is added afterwards and can arrive only through the sync.
            await TemplateSopAsync("电机点检");
            await CallAsync("ProductTemplate", "CreateInstance", new { id = template, input = new { Number = 1 } });
            await _host.RunJobsAsync();
            await TemplateSopAsync("电机巡检");

            var product = (await ProductsOfAsync(template)).GetProperty("items")[0];
            // Action 0 is the sync checked here, read right away without running jobs. The sorted
            // names must be exactly the two lists, so the list copied at instancing is not added
            // again.
            await CallAsync("Product", "SyncProductTree", new { input = new { ProductId = Id(product), Action = 0 } });
            var node = (await CallAsync("ProductTree", "GetListSameLevelAll", new { treeId = Id(product, "treeId") })).GetProperty("items")[1];
            var sops = (await CallAsync("ProductTree", "GetSops", new { input = new { ProductTreeId = Id(node) } })).GetProperty("items").EnumerateArray();
            Assert.Equal(new[] { "电机点检", "电机巡检" }, sops.Select(x => x.GetProperty("list").GetProperty("name").GetString()).Order());
            // The second list's attachment token equals its name, which shows the sync copied that
            // list's own items and attachments.
            Assert.Equal("电机巡检", sops.Single(x => x.GetProperty("list").GetProperty("name").GetString() == "电机巡检").GetProperty("items")[0].GetProperty("attachments")[0].GetProperty("fileToken").GetString());
        }

        [Fact]
        public async Task The_category_lookup_and_the_unbound_SOP_lists_count_only_what_matches_the_filter()
        {
            // Both category names contain 泵. The lookup's page holds only one entry, but
            // totalCount still reports both matches.
            await CallAsync("ProductCategory", "Create", new { input = new { Name = "离心泵" } });
            await CallAsync("ProductCategory", "Create", new { input = new { Name = "隔膜泵" } });
            var lookup = await CallAsync("ProductTree", "GetProductCategoryLookup", new { input = new { Filter = "泵", MaxResultCount = 1 } });
            Assert.Equal(2, lookup.GetProperty("totalCount").GetInt64());

            // A tree root made directly, not from a template, with its own product number.
            var node = Id(await CallAsync("ProductTree", "Create", new { input = new { NodeName = "隔膜泵组", ProductNumber = "P-7" } }));
            foreach (var name in new[] { "换膜", "紧固" })
                await CallAsync("ProductTree", "CreateSop", new { input = new { List = new { Name = name, ProductTreeId = node }, Items = new[] { new { Name = name, Sort = 1 } } } });
            // Every SOP list of the node is removed with RemoveSop. The lists still exist
            // afterwards, but unbound, which is what GetUnoccupiedSops lists.
            foreach (var sop in (await CallAsync("ProductTree", "GetSops", new { input = new { ProductTreeId = node } })).GetProperty("items").EnumerateArray())
                await CallAsync("ProductTree", "RemoveSop", new { treeId = node, listDataId = Id(sop.GetProperty("list")) });
            // Of the two freed lists only 换膜 matches the filter, so a totalCount of 1 shows the
            // count follows the filter and not just the unbound state.
            var unbound = await CallAsync("ProductTree", "GetUnoccupiedSops", new { input = new { Filter = "换膜" } });
            Assert.Equal(1, unbound.GetProperty("totalCount").GetInt64());
        }

        [Fact]
        public async Task Levels_categories_and_templates_are_created_listed_renamed_and_deleted()
        {
            var level = await CallAsync("ProductLevel", "Create", new { input = new { Name = "一级" } });
            await CallAsync("ProductLevel", "Update", new { id = Id(level), input = new { Name = "系统级" } });
            Assert.Equal("系统级", (await CallAsync("ProductLevel", "GetList", new { input = new { Filter = "系统" } })).GetProperty("items")[0].GetProperty("name").GetString());
            await CallAsync("ProductLevel", "Delete", new { id = Id(level) });
            // After deletion, Get answers 404 Not Found rather than an empty record.
            Assert.Equal(HttpStatusCode.NotFound, (await _host.PostAsync("ProductLevel", "Get", new { id = Id(level) })).StatusCode);

            var pump = await CallAsync("ProductCategory", "Create", new { input = new { Name = "泵类" } });
            await CallAsync("ProductCategory", "Create", new { input = new { Name = "阀类" } });
            await CallAsync("ProductCategory", "Update", new { id = Id(pump), input = new { Name = "水泵类" } });
            // Sorting is a field name followed by a direction. With "Name desc" the expected order
            // is 阀类 first, then the renamed 水泵类.
            var page = await CallAsync("ProductCategory", "GetList", new { input = new { Filter = "类", Sorting = "Name desc" } });
            Assert.Equal(new[] { "阀类", "水泵类" }, page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
            // The lookup projects categories to entries with a displayName and finds the category
            // by its new name.
            var lookup = await CallAsync("ProductTree", "GetProductCategoryLookup", new { input = new { Filter = "水泵" } });
            Assert.Equal("水泵类", lookup.GetProperty("items")[0].GetProperty("displayName").GetString());
            await CallAsync("ProductCategory", "Delete", new { id = Id(pump) });

            // Created with only a product name; the update below also sets a product number.
            var template = await CallAsync("ProductTemplate", "Create", new { input = new { ProductName = "阀组" } });
            await CallAsync("ProductTemplate", "Update", new { id = Id(template), input = new { ProductName = "阀门组", ProductNumber = "V-1" } });
            // The template's root tree node takes its nodeName from the template's product name,
            // so renaming the template renames the root.
            var root = await CallAsync("ProductTreeTemplate", "Get", new { id = Id(template, "productTreeTemplateId") });
            Assert.Equal("阀门组", root.GetProperty("nodeName").GetString());
            Assert.Single((await CallAsync("ProductTemplate", "GetByIds", new { ids = new[] { Id(template) } })).GetProperty("items").EnumerateArray());
            await CallAsync("ProductTemplate", "Delete", new { id = Id(template) });
            Assert.Equal(HttpStatusCode.NotFound, (await _host.PostAsync("ProductTemplate", "Get", new { id = Id(template) })).StatusCode);
        }

        [Fact]
        public async Task Product_tree_nodes_are_built_renamed_bound_to_assets_and_given_SOPs_and_extend_properties()
        {
            // A tree root created directly. Product.GetList is then expected to find a product
            // whose treeId is this root, under the root's updated name.
            var root = await CallAsync("ProductTree", "Create", new { input = new { NodeName = "压缩机", ProductNumber = "C-9" } });
            var node = Id(await CallAsync("ProductTree", "Create", new { input = new { NodeName = "气缸", ParentId = Id(root) } }));
            await CallAsync("ProductTree", "Update", new { id = Id(root), input = new { NodeName = "空压机", ProductNumber = "C-9" } });
            var products = await CallAsync("Product", "GetList", new { input = new { Filter = "空压机" } });
            Assert.Equal(Id(root), Id(products.GetProperty("items")[0], "treeId"));
            // GetByProductCode finds the root through its product number, C-9.
            Assert.Equal(Id(root), Id(await CallAsync("ProductTree", "GetByProductCode", new { productNumber = "C-9" })));

            await CallAsync("ProductTree", "BindAssetCode", new { id = node, input = new { AssetCode = "AS-1" } });
            var found = await CallAsync("ProductTree", "GetOneByAssetCode", new { assetCode = "AS-1" });
            Assert.Equal("AS-1", found.GetProperty("assetCodes")[0].GetString());
            // Asset code AS-1 is already bound to the child node, so binding it to the root as
            // well is refused with 403 Forbidden.
            var refused = await _host.PostAsync("ProductTree", "BindAssetCode", new { id = Id(root), input = new { AssetCode = "AS-1" } });
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            // The product is found through the asset code bound to its child node.
            Assert.Equal(1, (await CallAsync("Product", "GetList", new { input = new { DeviceCode = "AS-1" } })).GetProperty("totalCount").GetInt64());
            await CallAsync("ProductTree", "UnBindAssetCode", new { id = node, input = new { AssetCode = "AS-1" } });
            // After unbinding, GetListByAssetCode returns an empty JSON array rather than 404.
            Assert.Empty((await CallAsync("ProductTree", "GetListByAssetCode", new { assetCode = "AS-1" })).EnumerateArray());

            await CallAsync("ProductTree", "CreateExtendProperty", new { input = new { FieldName = "Power", DisplayName = "功率" } });
            // GetExtendProperties replies with a bare array, not a paged object.
            Assert.Equal("功率", (await CallAsync("ProductTree", "GetExtendProperties", new { }))[0].GetProperty("displayName").GetString());

            // CreateSop's reply includes the list, and its id must match the one GetSops reports
            // for the node.
            var sop = await CallAsync("ProductTree", "CreateSop", new { input = new { List = new { Name = "保养", ProductTreeId = node }, Items = new[] { new { Name = "加油", Sort = 1, Attachments = new[] { new { FileToken = "oil" } } } } } });
            var listId = Id((await CallAsync("ProductTree", "GetSops", new { input = new { ProductTreeId = node } })).GetProperty("items")[0].GetProperty("list"));
            Assert.Equal(listId, Id(sop.GetProperty("list")));
            // GetSop returns the list's items; the first item's id is the one updated below.
            var item = Id((await CallAsync("ProductTree", "GetSop", new { treeId = node, listDataId = listId })).GetProperty("items")[0]);
            // Two updates set the same name and sort. The first leaves Attachments out and the
            // second passes an empty array. Afterwards the item shows the new name and no
            // attachments, so the "oil" token given at creation is gone.
            await CallAsync("ProductTree", "UpdateSopItem", new { treeId = node, listDataId = listId, input = new { ListDataItemId = item, Name = "加润滑油", Sort = 2 } });
            await CallAsync("ProductTree", "UpdateSopItem", new { treeId = node, listDataId = listId, input = new { ListDataItemId = item, Name = "加润滑油", Sort = 2, Attachments = new object[0] } });
            // Unbinding makes the list reachable through GetUnoccupiedSops, where the updated item
            // is checked.
            await CallAsync("ProductTree", "RemoveSop", new { treeId = node, listDataId = listId });
            var unbound = await CallAsync("ProductTree", "GetUnoccupiedSops", new { input = new { Filter = "保养" } });
            Assert.Equal("加润滑油", unbound.GetProperty("items")[0].GetProperty("items")[0].GetProperty("name").GetString());
            Assert.Empty(unbound.GetProperty("items")[0].GetProperty("items")[0].GetProperty("attachments").EnumerateArray());
            // BindSop reattaches the same list, and ProductTreeLookup.GetSopsByTreeId then finds
            // it for the node.
            await CallAsync("ProductTree", "BindSop", new { treeId = node, listDataId = listId });
            var lookup = await CallAsync("ProductTreeLookup", "GetSopsByTreeId", new { input = new { TreeIds = new[] { node } } });
            Assert.Equal("保养", lookup.GetProperty("items")[0].GetProperty("list").GetProperty("name").GetString());

            // Deleting the product found earlier by name is refused with 403 Forbidden.
            var refusedDelete = await _host.PostAsync("Product", "Delete", new { id = Id(products.GetProperty("items")[0]) });
            Assert.Equal(HttpStatusCode.Forbidden, refusedDelete.StatusCode);
        }

        [Fact]
        public async Task Template_changes_that_would_break_a_tree_or_its_products_are_refused()
        {
            var (template, root, child) = await CreateTemplateAsync("水泵");
            // A second template whose child owns the SOP list used below to check that lists are
            // reached only through their own node.
            var other = await CreateTemplateAsync("油泵");
            // Asserts the status code of a raw call, Forbidden unless another code is passed.
            async Task Refused(string service, string method, object body, HttpStatusCode code = HttpStatusCode.Forbidden)
                => Assert.Equal(code, (await _host.PostAsync(service, method, body)).StatusCode);

            // A tree template node without a ParentId would be a second root, so it is refused.
            await Refused("ProductTreeTemplate", "Create", new { input = new { NodeName = "第二根" } });
            // CreateTemplateAsync already put a node named 电机 under this root, so a second one
            // with the same name is refused.
            await Refused("ProductTreeTemplate", "Create", new { input = new { NodeName = "电机", ParentId = root } });
            // Deleting the template or its root node is refused even before any product exists.
            await Refused("ProductTemplate", "Delete", new { id = template });
            await Refused("ProductTreeTemplate", "Delete", new { id = root });

            // The SOP list belongs to the other template's child.
            var sop = new { List = new { Name = "巡检", ProductTreeTemplateId = other.Child }, Items = new[] { new { Name = "听声音" } } };
            var created = await CallAsync("ProductTreeTemplate", "CreateSop", new { input = sop });
            var listId = Id((await CallAsync("ProductTreeTemplate", "GetSops", new { input = new { ProductTreeTemplateId = other.Child } })).GetProperty("items")[0].GetProperty("list"));
            Assert.Equal(listId, Id(created.GetProperty("list")));
            // Addressed through this template's child, the other template's list is not found,
            // both for reading and for binding.
            await Refused("ProductTreeTemplate", "GetSop", new { treeTemplateId = child, listDataId = listId }, HttpStatusCode.NotFound);
            await Refused("ProductTreeTemplate", "BindSop", new { treeTemplateId = child, listDataId = listId }, HttpStatusCode.NotFound);

            await CallAsync("ProductTemplate", "CreateInstance", new { id = template, input = new { Number = 1 } });
            // Once a product exists, deleting the template or its child node is refused.
            await Refused("ProductTemplate", "Delete", new { id = template });
            await Refused("ProductTreeTemplate", "Delete", new { id = child });
            // The other template has no products, so its child node can be deleted.
            await CallAsync("ProductTreeTemplate", "Delete", new { id = other.Child });

            // The same kind of create made as DeviceManagementHostFactory.UnprivilegedUserId is
            // refused with 403 Forbidden.
            var response = await _host.PostAsync("ProductTemplate", "Create", new { input = new { ProductName = "气泵" } }, DeviceManagementHostFactory.UnprivilegedUserId);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
    }
}
