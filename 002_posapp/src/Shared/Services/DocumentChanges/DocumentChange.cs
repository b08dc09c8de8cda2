/*
 * Contracts for reading the document change log. Each card row exposes a change number, a deleted
 * or edited mark, and an archive id. The log returns marks for kinds over a window, full change
 * records by edit id and archive id, per-building heads, and per-area change lists.
 */
namespace pos_app.Shared.Services.DocumentChanges
{
    /// <summary>Implemented by each card's rows. IsEdited/EditedTip carry the edit mark; DeletedArchiveId is the key a locally archived delete resolves through.</summary>
    public interface IChangeMarkedRow
    {
        string ChangeNumber { get; }
        bool IsDeleted { get; }
        int DeletedArchiveId { get; }
        bool IsEdited { get; set; }
        string EditedTip { get; set; }
    }

    /// <summary>One card of the change log: an edit, a delete or a drawer movement of one document,
    /// as the rules build it and the Changes window shows it.</summary>
    public sealed class DocumentChange
    {
        public ChangeKey Key { get; set; }
        public bool IsDelete { get; set; }
        /// <summary>Document kind (the DeletedDocuments / AuditLog kind string).</summary>
        public string Kind { get; set; } = string.Empty;
        public int EntityId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public DateTime At { get; set; }
        public string User { get; set; } = string.Empty;
        public string? PartyName { get; set; }
        public DateTime? DocumentDate { get; set; }
        public DateTime? NewDocumentDate { get; set; }
        public string Summary { get; set; } = string.Empty;
        public string? BadgeText { get; set; }
        public string? BriefText { get; set; }
        /// <summary>+1 money in, -1 money out, 0 (<see cref="DocumentChangeBriefTone.Neutral"/>) none.</summary>
        public int BriefTone { get; set; }
        public List<string> Lines { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<pos_app.Shared.Services.DocumentEdit.AreaEffect> Areas { get; set; } = new();
        public List<string> AreaLabels { get; set; } = new();
        public List<string> Tags { get; set; } = new();
        public decimal? OldTotal { get; set; }
        public decimal? NewTotal { get; set; }
        /// <summary>Shown to managers only.</summary>
        public bool ManagerOnly { get; set; }
    }

    /// <summary>Values of <see cref="DocumentChange.BriefTone"/>.</summary>
    public static class DocumentChangeBriefTone
    {
        public const int Neutral = 0;
    }
}
