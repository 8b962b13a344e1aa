using System;

namespace OSRIUtils
{
    /// <summary>
    /// The event arguments will expose the progress status of Partitioning calculation.
    /// </summary>
    public class OSRIPartitioningEventArgs : EventArgs
    {
        private OSRIPartitioningStatus m_status;
        private double m_percentage;

        /// <summary>
        /// Percentage comes from the fixed PartitionRecreatingProgress value for the status;
        /// statuses without an entry report 0.
        /// </summary>
        public OSRIPartitioningEventArgs(OSRIPartitioningStatus argStatus)
        {
            m_status = argStatus;

            // In the translation we don't know how many partition to create and will report the general message.
            // In the creation we know how many partition to handle, and the percentage will be calculated from parameter.
            switch (m_status)
            {
                case OSRIPartitioningStatus.Creating:
                    m_percentage = PartitionRecreatingProgress.CREATING;
                    break;

                case OSRIPartitioningStatus.Deleting:
                    m_percentage = PartitionRecreatingProgress.DELETING;
                    break;

                case OSRIPartitioningStatus.Downloading:
                    m_percentage = PartitionRecreatingProgress.DOWNLOADING;
                    break;

                case OSRIPartitioningStatus.Praparing:
                    m_percentage = PartitionRecreatingProgress.PREPARING;
                    break;

                case OSRIPartitioningStatus.Translating:
                    m_percentage = PartitionRecreatingProgress.TRANSLATING;
                    break;

                default:
                    m_percentage = 0;
                    break;
            }
        }

        /// <summary>
        /// Takes the percentage as given, with no range check, so callers supply their own 0–100
        /// step.
        /// </summary>
        public OSRIPartitioningEventArgs(OSRIPartitioningStatus argStatus, double statusProgressValue)
        {
            m_status = argStatus;
            m_percentage = statusProgressValue;
        }

        public OSRIPartitioningEventArgs(int argIndexOfSchema, int argCountOfSchema)
        {
            m_status = OSRIPartitioningStatus.Creating;
            // Example: schema 3 of 4 gives 75.0. Division is in double, so a count of zero yields
            // Infinity or NaN rather than an exception.
            m_percentage = (argIndexOfSchema * 100.0) / argCountOfSchema;   //need the percentage of creation.
        }

        /// <summary>
        /// Current operation status.
        /// </summary>
        public OSRIPartitioningStatus Status { get { return m_status; } }

        /// <summary>
        /// the percentage completed from a predefined settings.
        /// </summary>
        public double Percentage { get { return m_percentage; } }
    }
}
