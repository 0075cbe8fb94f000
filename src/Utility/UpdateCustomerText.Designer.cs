namespace Agilent.SA.Utility {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class UpdateCustomerText {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal UpdateCustomerText() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("UpdateFPGA.UpdateCustomerText", typeof(UpdateCustomerText).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string FailureContactAgilent {
            get {
                return ResourceManager.GetString("FailureContactAgilent", resourceCulture);
            }
        }
        
        internal static string FailureCustExplanation1 {
            get {
                return ResourceManager.GetString("FailureCustExplanation1", resourceCulture);
            }
        }
        
        internal static string FailureCustExplanation2 {
            get {
                return ResourceManager.GetString("FailureCustExplanation2", resourceCulture);
            }
        }
        
        internal static string FailureCustExplanation3 {
            get {
                return ResourceManager.GetString("FailureCustExplanation3", resourceCulture);
            }
        }
        
        internal static string FailureCustExplanation4 {
            get {
                return ResourceManager.GetString("FailureCustExplanation4", resourceCulture);
            }
        }
        
        internal static string FailureDoNotRebootFormat {
            get {
                return ResourceManager.GetString("FailureDoNotRebootFormat", resourceCulture);
            }
        }
        
        internal static string FailureRebootCancelled {
            get {
                return ResourceManager.GetString("FailureRebootCancelled", resourceCulture);
            }
        }
        
        internal static string FailureRebootRestartCancelled {
            get {
                return ResourceManager.GetString("FailureRebootRestartCancelled", resourceCulture);
            }
        }
        
        internal static string FailureRestartCancelled {
            get {
                return ResourceManager.GetString("FailureRestartCancelled", resourceCulture);
            }
        }
        
        internal static string FpagIndexFileReferencesMissingFileFormat {
            get {
                return ResourceManager.GetString("FpagIndexFileReferencesMissingFileFormat", resourceCulture);
            }
        }
        
        internal static string InvalidFpgaIndexEntryFormat {
            get {
                return ResourceManager.GetString("InvalidFpgaIndexEntryFormat", resourceCulture);
            }
        }
        
        internal static string NoValidFpgaIndexFile {
            get {
                return ResourceManager.GetString("NoValidFpgaIndexFile", resourceCulture);
            }
        }
        
        internal static string ParsedFpgaFileListFormat {
            get {
                return ResourceManager.GetString("ParsedFpgaFileListFormat", resourceCulture);
            }
        }
        
        internal static string ParsedFpgaIndexFileFormat {
            get {
                return ResourceManager.GetString("ParsedFpgaIndexFileFormat", resourceCulture);
            }
        }
        
        internal static string StatusAlreadyCurrent {
            get {
                return ResourceManager.GetString("StatusAlreadyCurrent", resourceCulture);
            }
        }
        
        internal static string StatusCheckingEnvironment {
            get {
                return ResourceManager.GetString("StatusCheckingEnvironment", resourceCulture);
            }
        }
        
        internal static string StatusCheckingForUpdates {
            get {
                return ResourceManager.GetString("StatusCheckingForUpdates", resourceCulture);
            }
        }
        
        internal static string StatusCheckNewFPGA {
            get {
                return ResourceManager.GetString("StatusCheckNewFPGA", resourceCulture);
            }
        }
        
        internal static string StatusCummulativeStatsFormat {
            get {
                return ResourceManager.GetString("StatusCummulativeStatsFormat", resourceCulture);
            }
        }
        
        internal static string StatusFpgaUpdateSummaryFormat {
            get {
                return ResourceManager.GetString("StatusFpgaUpdateSummaryFormat", resourceCulture);
            }
        }
        
        internal static string StatusInitializingHW {
            get {
                return ResourceManager.GetString("StatusInitializingHW", resourceCulture);
            }
        }
        
        internal static string StatusInitializingLicenses {
            get {
                return ResourceManager.GetString("StatusInitializingLicenses", resourceCulture);
            }
        }
        
        internal static string StatusProcConfigCompletedFormat {
            get {
                return ResourceManager.GetString("StatusProcConfigCompletedFormat", resourceCulture);
            }
        }
        
        internal static string StatusQueryFPGA {
            get {
                return ResourceManager.GetString("StatusQueryFPGA", resourceCulture);
            }
        }
        
        internal static string StatusQueryOnly {
            get {
                return ResourceManager.GetString("StatusQueryOnly", resourceCulture);
            }
        }
        
        internal static string StatusStartingProcConfigFormat {
            get {
                return ResourceManager.GetString("StatusStartingProcConfigFormat", resourceCulture);
            }
        }
        
        internal static string StatusUpdateCompleted {
            get {
                return ResourceManager.GetString("StatusUpdateCompleted", resourceCulture);
            }
        }
        
        internal static string StatusUpdateFailed {
            get {
                return ResourceManager.GetString("StatusUpdateFailed", resourceCulture);
            }
        }
        
        internal static string StatusUpdateFileNotFound {
            get {
                return ResourceManager.GetString("StatusUpdateFileNotFound", resourceCulture);
            }
        }
        
        internal static string StatusUpdateInProcess {
            get {
                return ResourceManager.GetString("StatusUpdateInProcess", resourceCulture);
            }
        }
        
        internal static string StatusUpdateRequired {
            get {
                return ResourceManager.GetString("StatusUpdateRequired", resourceCulture);
            }
        }
        
        internal static string StatusUpdatingFPGA {
            get {
                return ResourceManager.GetString("StatusUpdatingFPGA", resourceCulture);
            }
        }
        
        internal static string StringDoNotReboot {
            get {
                return ResourceManager.GetString("StringDoNotReboot", resourceCulture);
            }
        }
        
        internal static string StringNoRebootRequired {
            get {
                return ResourceManager.GetString("StringNoRebootRequired", resourceCulture);
            }
        }
        
        internal static string StringRebootRequired {
            get {
                return ResourceManager.GetString("StringRebootRequired", resourceCulture);
            }
        }
        
        internal static string StringShutdownRequired {
            get {
                return ResourceManager.GetString("StringShutdownRequired", resourceCulture);
            }
        }
        
        internal static string UpdatingFpgaFormat {
            get {
                return ResourceManager.GetString("UpdatingFpgaFormat", resourceCulture);
            }
        }
    }
}
