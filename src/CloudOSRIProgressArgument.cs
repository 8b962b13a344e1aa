namespace OSRIUtils
{
    /// <summary>
    /// The argument of the cloud OSRI progress callback: which progress the message belongs to, its detail step and its value.
    /// </summary>
    public class CloudOSRIProgressArgument
    {
        public CloudOSRIProgressArgument(CloudOSRIMsgTag argMsgTag, CloudOSRIStepNames argStepName, double argProgressValue)
        {
            MsgTag = argMsgTag;
            StepName = argStepName;
            ProgressValue = argProgressValue;
        }

        public CloudOSRIMsgTag MsgTag { get; }

        public CloudOSRIStepNames StepName { get; }

        public double ProgressValue { get; }
    }
}
