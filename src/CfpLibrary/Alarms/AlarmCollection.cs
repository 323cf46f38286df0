/*
 * Collects alarms from the collection's own public Alarm-typed properties, plus any registered
 * later. UpdateAlarms re-evaluates every alarm, and the queries filter on the state each alarm
 * last stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CfpLibrary.Hosting;

namespace CfpLibrary.Alarms
{
    public class AlarmCollection
    {
        private readonly List<Alarm> _allAlarms;

        public AlarmCollection()
        {
            // GetType() also finds the properties of the runtime subclass. Its constructor body
            // has not run yet, so only properties set by initialisers hold values; OfType then
            // drops the nulls.
            IEnumerable<PropertyInfo> alarmProperties = GetType().GetProperties(BindingFlags.Instance |
                                                                                BindingFlags.Public).Where(prop =>
                prop.PropertyType.IsAssignableFrom(typeof(Alarm)));
            
            _allAlarms = alarmProperties.Select(prop => prop.GetValue(this, null)).OfType<Alarm>().ToList();
        }
        
        public void RegisterAlarm(Alarm alarm)
        {
            _allAlarms.Add(alarm);
        }

        /// <summary>
        /// Filters again on each enumeration, so it reflects the latest UpdateAlarms.
        /// </summary>
        public IEnumerable<Alarm> ActiveAlarms => _allAlarms.Where(alarm => alarm.IsActive);

        public bool DecoderAlarmIsActive()
        {
            bool decoderAlarmIsActive = false;
            
            foreach (Alarm alarm in _allAlarms)
            {
                // Case-insensitive substring match, so "Decoder fault" counts; the loop stops at
                // the first hit.
                if (alarm.IsActive && alarm.Description.Contains("decoder", System.StringComparison.CurrentCultureIgnoreCase))
                {
                    decoderAlarmIsActive = true;
                    break;
                }
            }

            return decoderAlarmIsActive;
        }

        public void UpdateAlarms(ICfpApplication system)
        {
            foreach (Alarm alarm in _allAlarms)
            {
                alarm.Update(system);
            }
        }
    }
}
