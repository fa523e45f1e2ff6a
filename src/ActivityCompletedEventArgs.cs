/*
 * Carries the DataSet a completed form returns, as the item CompleteActivity enqueues for the
 * waiting workflow instance.
 */
using System;
using System.Data;

namespace Workflows
{
    [Serializable]
    public class ActivityCompletedEventArgs : EventArgs
    {
        private DataSet activityData;

        public ActivityCompletedEventArgs(DataSet activityData)
        {
            this.activityData = activityData;
        }

        public DataSet ActivityData
        {
            get { return activityData; }
        }
    }
}
