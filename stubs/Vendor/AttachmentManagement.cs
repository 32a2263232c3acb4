// Stand-in for the vendor AttachmentManagement module: placeholder of the DTO the maintenance DTOs name.
namespace Jalrinix.AttachmentManagement.Attachments
{
    public class AttachmentDto
    {
    }
}
