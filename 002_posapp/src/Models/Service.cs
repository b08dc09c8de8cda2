/*
 * A payment service (bank or wallet) in Services that takes non-cash payments; not a DI service.
 */
namespace pos_app.Models
{
    public class Service
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
