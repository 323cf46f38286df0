/*
 * Pairs an alarm's text with a predicate over the running application, and Update stores that
 * predicate's result in IsActive.
 */
using System;
using CfpLibrary.Hosting;

namespace CfpLibrary.Alarms
{
    public class Alarm
    {
        private readonly Predicate<ICfpApplication> _isActive;
        public string Description { get; }

        /// <summary>
        /// Reads true until Update first runs, so a new alarm counts as active.
        /// </summary>
        public bool IsActive { get; set; } = true;

        public Alarm(string description, Predicate<ICfpApplication> isActive)
        {
            _isActive = isActive;
            Description = description;
        }

        public void Update(ICfpApplication system)
        {
            IsActive = _isActive(system);
        }
    }
}
