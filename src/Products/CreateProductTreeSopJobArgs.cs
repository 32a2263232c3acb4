/*
 * Queued job payload naming the product, its template and the owning tenant; a null TenantId means
 * the host side.
 */
using System;

namespace Jalrinix.DeviceManagement.Products
{
    public class CreateProductTreeSopJobArgs
    {
        public Guid ProductId { get; set; }

        public Guid ProductTemplateId { get; set; }

        public Guid? TenantId { get; set; }
    }
}
