/*
 * Maps an account for the mobile client, stored in the MobileUsers table with an optional
 * LinkedUserId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    [Table("MobileUsers")]
    public class MobileUser
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(100)]
        public string Username { get; set; } = string.Empty;

        [MaxLength(200)]
        public string? Password { get; set; }

        [MaxLength(100)]
        public string? DisplayName { get; set; }

        [MaxLength(20)]
        public string? Role { get; set; }

        public int? LinkedUserId { get; set; }

        [Required]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Role is compared case-insensitively, so "Admin" or "ADMIN" also count as admin. A null
        /// Role never counts as admin.
        /// </summary>
        [NotMapped]
        public bool IsAdmin => string.Equals(Role, RoleAdmin, StringComparison.OrdinalIgnoreCase);

        public const string RoleAdmin = "admin";
        public const string RoleUser = "user";
    }
}
