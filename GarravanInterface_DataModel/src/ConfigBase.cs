/*
 * Base for config-reading and bindable classes: HandleConfig records each read attempt in LogList,
 * and RaiseOnPropertyChanged together with the Bind helpers links properties of instances through
 * BindingHelper.
 */
using System.Collections.Generic;
using System.ComponentModel;
using GarravanInterface_DataModel.Enum;

namespace GarravanInterface_DataModel
{
    /// <summary> Base for every class that reads the config file or can be bound </summary>
    public class ConfigBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Grows with each HandleConfig call; nothing here clears it.
        /// </summary>
        protected List<LogMessage> _logList = new List<LogMessage>();

        public List<LogMessage> LogList
        {
            get { return _logList; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary> Logs what was read or what is missing and returns the result </summary>
        public bool HandleConfig(bool result, string name, object value)
        {
            // E.g. a false result with name 'Timeout' and value 500 adds a WARN line saying 500 is
            // kept, so value is the default left in place; the caller name is the runtime type
            // plus .HandleConfig.
            _logList.Add(result
                ? new LogMessage(string.Format("read '{0}': '{1}'", name, value), eLogLvl.DEBUG, GetType() + ".HandleConfig")
                : new LogMessage(string.Format("missing '{0}' --> keep '{1}'", name, value), eLogLvl.WARN, GetType() + ".HandleConfig"));
            return result;
        }

        protected void RaiseOnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void BindOneWay(string sourceProperty, object target, string targetProperty)
        {
            BindingHelper.BindOneWay(this, sourceProperty, target, targetProperty);
        }

        public void Bind(string sourceProperty, INotifyPropertyChanged target, string targetProperty)
        {
            BindingHelper.Bind(this, sourceProperty, target, targetProperty);
        }
    }
}
