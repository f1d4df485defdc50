/*
 * Event data that pairs a SystemRepairStep with a StepState.
 */
using seltevan.Helpers;
using System;

namespace seltevan.Model
{
    public class SystemRepairStepStateChangedArgs : EventArgs
    {
        public SystemRepairStep Step { get; set; }

        public StepState State { get; set; }
    }
}
