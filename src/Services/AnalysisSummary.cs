/*
 * Positional record holding four integer counts, with value-based equality and init-only
 * properties.
 */
using ReachQ.Models;

namespace ReachQ.Services
{
    public sealed record AnalysisSummary(int Winners, int RepeatSignals, int NeedsAttention, int ConversionWarnings);
}
