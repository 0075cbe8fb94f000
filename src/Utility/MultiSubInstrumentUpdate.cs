using Agilent.Physics;
using Agilent.SA.Utility;
using Agilent.SAPhysics.AssemblyUpdate;
using Keysight.SA.InstConfInterfaces;
using System.Collections.Generic;
using System.Threading.Tasks;
using Agilent.Sa.SystemBase;

namespace Agilent.SA.Utility
{
    /// <summary>
    /// Derived class to update a PXI multi-instrument assembly
    /// </summary>
    internal class MultiSubInstrumentUpdate : SubInstrumentUpdate
    {
        /// <summary>Update Model Number of all PXI instruments</summary>
        private const string UpdateModelNumber = "N9000A";

        /// <summary>List of PXI processes that will have to be migrated after FPGA upgrade</summary>
        List<IxSAProcessConfiguration> _upgradedProcesses = new List<IxSAProcessConfiguration>();

        #region Construction

        /// <summary>
        /// physicsImpl is not passed to the base class; PhysicsImplementation comes from the base
        /// class.
        /// </summary>
        public MultiSubInstrumentUpdate(string procConfigName, InstrumentConfigInfo configInfo, IUpdateFPGAUtils fpgaUtils, PhysicsImplementationEnum? physicsImpl = null)
            : base(procConfigName, configInfo, fpgaUtils)
        {
        }

        #endregion

        #region Base class override methods

        /// <summary>
        /// Still reports the starting step, with an empty process name, so the base-class flow that
        /// migrates HW status runs for PXI.
        /// </summary>
        protected override void ReportStartingConfigUpdate()
        {   // For PXI we don't have any process configuration (ProcName_ConfigFile.xml). Skipping this step would mean we'd not migrate PXI HW_Status flag if there's an upgrade
            m_updateFPGAUtils.ReportStatusSummary(string.Format(UpdateCustomerText.StatusStartingProcConfigFormat,""));
        }

        /// <summary>
        /// Only processes recorded by GetTargetSubInstrument are touched. A Fail status drops to
        /// Warn, and other statuses are left as they are.
        /// </summary>
        protected override void UpgradeHWStatus()
        {
            // Reset only processes that actually had their FPGA updated (eventual cal invalidation will come after that)
            if (PhysicsImplementation == PhysicsImplementationEnum.XModularPhysics)
            {
                foreach (IxSAProcessConfiguration process in _upgradedProcesses)
                {
                    if (process.HWStatus == HWStatusEnum.Fail)
                    {
                        var maintenance = xSAConfiguration.MaintenanceInstance.GetMaintenanceInterface(process);

                        if (maintenance != null)
                        {
                            maintenance.HWStatus = HWStatusEnum.Warn;
                        }
                    }
                }
            }
            else
            {  m_updateFPGAUtils.ReportStatusSummary("MultiSubInstrumentUpdate: PhysicsImplementation is NOT XModularPhysics!");  }
        }

        protected override SortedSet<string> GetHWLicenses(ProductFamilyEnum prodFamily, SortedSet<string> hwOptionList)
        {
            // N9000A does not have any license for PXI upgrade - Return HWOptionList as is.
            return hwOptionList;
        }

        protected override void SAHardwareControlFactoryConstruct(string fullHadsPath, string physicsFamily, string[] hwOptions, string modelNumber)
        {
            if (PhysicsImplementation == PhysicsImplementationEnum.XModularPhysics)
            {
                // Both the factory and its Construct call run on a pool thread, but the caller
                // waits for each one, so they are still done in order.
                m_controlFactory = Task.Factory.StartNew(() => SAHardwareControlFactory.Instance).Result; 

                // The model number passed in is replaced by the fixed PXI update model.
                Task.Factory.StartNew(() => m_controlFactory.Construct(fullHadsPath, MultiSubInstrumentUpdate.UpdateModelNumber, physicsFamily, hwOptions, 0)).Wait();
            }
            else
            { m_updateFPGAUtils.ReportStatusSummary("MultiSubInstrumentUpdate: PhysicsImplementation is NOT XModularPhysics!"); }
        }

        /// <summary>
        /// Returns an empty string when no enabled configuration matches, or when the physics is
        /// not XModular.
        /// </summary>
        protected override string GetTargetSubInstrument(TargetAssembly target)
        {
            string targetProcess = "";

            if (PhysicsImplementation == PhysicsImplementationEnum.XModularPhysics)
            {
                // Retrieve process holding the target sub-instrument
                var enabledconfigs = xSAConfiguration.Instance.GetEnabledConfigurationNames(PhysicsImplementation);

                foreach (string conf in enabledconfigs)
                {
                    var currentConfig = xSAConfiguration.Instance.GetConfiguration(conf);

                    // The first character of TargetSpecifier is taken as the PCI address. A
                    // specifier that is empty or non-numeric throws here. Only the first matching
                    // configuration is used and recorded.
                    if (currentConfig.PCIAddress == short.Parse(target.TargetSpecifier.Substring(0, 1)))
                    {
                        targetProcess = currentConfig.DisplayName;
                        // Appends without checking for duplicates, so a process targeted twice is
                        // listed twice; UpgradeHWStatus then handles it twice with the same
                        // result.
                        _upgradedProcesses.Add(currentConfig);
                        break;
                    }
                }
            }
            else
            {  m_updateFPGAUtils.ReportStatusSummary("MultiSubInstrumentUpdate: PhysicsImplementation is NOT XModularPhysics!");  }

            return targetProcess;
        }

        protected override bool ValidatePhysicsImplementation()
        {
            return PhysicsImplementation == PhysicsImplementationEnum.XModularPhysics;
        }

        #endregion
    }
}
