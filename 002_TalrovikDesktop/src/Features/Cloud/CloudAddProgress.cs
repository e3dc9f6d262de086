/*
 * Pairs a count of finished items with the total count, as a progress value.
 */
namespace Talrovik.Desktop.Features.Cloud;

public readonly record struct CloudAddProgress(int Done, int Total);
