/*
 * Announces deleted or edited documents through one shared event, so every open screen that shows
 * a document can drop it or reload its list. Both raise methods build the same args type and
 * differ only in Edited, which subscribers must test to tell the two cases apart. Kind is a plain
 * string that subscribers match against.
 */
using System;

namespace pos_app.Shared.Events;

/// <summary>حدث حذف مستند أو تعديله.</summary>
public sealed class DocumentDeletedEventArgs : EventArgs
{
    public DocumentDeletedEventArgs(string kind, int documentId, string number, bool edited = false)
    {
        Kind = kind;
        DocumentId = documentId;
        Number = number;
        Edited = edited;
    }

    public string Kind { get; }
    public int DocumentId { get; }
    public string Number { get; }

    /// <summary>true إن كان الحدث تعديلاً لا حذفاً.</summary>
    public bool Edited { get; }
}

/// <summary>بثّ عام للمستندات المحذوفة — كل شاشة تعرض المستند تستمع وتنسحب محلياً.</summary>
public static class DocumentEvents
{
    public static event EventHandler<DocumentDeletedEventArgs>? DocumentDeleted;

    /// <summary>
    /// Edited stays false here through the constructor default.
    /// </summary>
    public static void RaiseDocumentDeleted(string kind, int documentId, string number)
    {
        UiEventDispatch.Raise(DocumentDeleted, new DocumentDeletedEventArgs(kind, documentId, number));
    }

    /// <summary>تعديل مستند — الشاشة تعيد تحميل القائمة بدل الانسحاب.</summary>
    public static void RaiseDocumentEdited(string kind, int documentId, string number)
    {
        UiEventDispatch.Raise(DocumentDeleted, new DocumentDeletedEventArgs(kind, documentId, number, edited: true));
    }
}
