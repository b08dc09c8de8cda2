/*
 * Maps one oil-change service entry, optionally tied to a sale, customer and vehicle through
 * nullable foreign keys named in the ForeignKey attributes. It records the odometer reading, an
 * optional interval and next-change reading, which filters or fluids were changed, and the
 * distance unit.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class OilChangeRecord
    {
        [Key]
        public int Id { get; set; }
        public int? SaleId { get; set; }
        public int? CustomerId { get; set; }
        public int? VehicleId { get; set; }

        [Required]
        public int CurrentOdometer { get; set; }

        public int? OilChangeInterval { get; set; }
        public int? NextChangeOdometer { get; set; }

        public bool ChangedOilFilter { get; set; }
        public bool ChangedAirFilter { get; set; }
        public bool ChangedRadiatorWater { get; set; }
        public bool ChangedTransmissionOil { get; set; }

        [MaxLength(500)]
        public string? Notes { get; set; }

        [Required]
        [MaxLength(2)]
        public string DistanceUnit { get; set; } = "km";

        /// <summary>
        /// Defaults to local time when the object is constructed, not when it is saved.
        /// </summary>
        [Required]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [ForeignKey("SaleId")]
        public Sale? Sale { get; set; }

        [ForeignKey("CustomerId")]
        public Customer? Customer { get; set; }

        [ForeignKey("VehicleId")]
        public Vehicle? Vehicle { get; set; }
    }
}
