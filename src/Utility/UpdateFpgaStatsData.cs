/*
 * Running totals that start at zero and are kept in public mutable fields: summed update time,
 * summed updated size, and separate counts of unchanged, updated and failed results.
 */
using System;


namespace Agilent.SA.Utility
{

    /// <summary>
    /// Accumulated statistics of FPGA updates.
    /// </summary>
    internal class UpdateFpgaStatsData
    {
        public TimeSpan _cummulativeFpgaUpdateTime;
        public long _cummulativeUpdatedFpgaSize;
        public int _noChangeCount;
        public int _updatedCount;
        public int _failedCount;
        
        public UpdateFpgaStatsData()
        {
            // new TimeSpan() is a zero duration.
            _cummulativeFpgaUpdateTime = new TimeSpan();
            _cummulativeUpdatedFpgaSize = 0;
            _noChangeCount = 0;
            _updatedCount = 0;
            _failedCount = 0;
        }

    }
}
