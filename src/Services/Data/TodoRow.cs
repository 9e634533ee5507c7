/*
 * Immutable to-do row; DueDate is held as text, not as a date value.
 */
namespace CybeZa.WPF.Services.Data;

public record TodoRow(int Id, string Title, string? Note, string? DueDate, bool IsDone, bool IsOverdue);
