/*
 * Carries one ad's id with impression and click counts as a record.
 */
namespace CybeZa.WPF.Services.Fleet;

internal record FleetAdEvent(long AdId, int Impressions, int Clicks);
