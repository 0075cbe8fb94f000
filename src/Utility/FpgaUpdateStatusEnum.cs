using System;


namespace Agilent.SA.Utility
{
    /// <summary>
    /// Enum to store FPGA Update Status
    /// </summary>
    public enum FpgaUpdateStatusEnum
    {
        /// <summary>
        /// FPGA update status is not known
        /// </summary>
        Unknown,

        /// <summary>
        /// FPGA update query status only
        /// </summary>
        QueryOnly,
        
        /// <summary>
        /// FPGA is up to date, no update required
        /// </summary>
        NotNeeded,

        /// <summary>
        /// FPGA is not up to date, update is required
        /// </summary>
        Required,

        /// <summary>
        /// FPGA update is in progress      
        /// </summary>
        InProgress,

        /// <summary>
        /// FPGA update has completed successfully      
        /// </summary>
        Completed,

        /// <summary>
        /// FPGA update has failed      
        /// </summary>
        Failed,

        /// <summary>
        /// FPGA file needed for update was not found     
        /// </summary>
        FileNotFound,

        /// <summary>
        /// Assembly queried, waiting to be checked for an update (same state as Unknown)
        /// </summary>
        Queued = Unknown,

        /// <summary>
        /// Assembly queried only, no update will be done (same state as QueryOnly)
        /// </summary>
        Idle = QueryOnly,

        /// <summary>
        /// A file with a new revision is queued for the assembly (same state as Required)
        /// </summary>
        UpdateRequested = Required,

        /// <summary>
        /// A file with the installed revision is queued for the assembly (same state as Required)
        /// </summary>
        ReversionRequested = Required,

        /// <summary>
        /// FPGA update has completed successfully (same state as Completed)
        /// </summary>
        Succeeded = Completed,

        /// <summary>
        /// FPGA update has completed successfully (same state as Completed)
        /// </summary>
        Updated = Completed
    }
}
