/*
 * Exposes the plug-in's application-scoped settings through one shared, synchronized instance.
 * These are the card-failure message, the number of slip prints, the serial port and baud rate,
 * and several time-outs. Each getter reads its named entry from ApplicationSettingsBase, which
 * falls back to the DefaultSettingValue text when the configuration file doesn't set it. Because
 * the settings are application-scoped, the class offers no setters and they cannot be saved at run
 * time.
 */
namespace LormeDor.Front.Plugins.RalberelPayment.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized, and
        /// Default returns this same object on every call.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Payment by card failed, please try again or choose another payment type.")]
        public string ErrorMessage
        {
            get
            {
                return ((string)(this["ErrorMessage"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int NumberOfSlipPrints
        {
            get
            {
                // The string default, such as "1", is converted to the property's type before it
                // is stored, so this[...] already holds an int and the cast only unboxes it.
                return ((int)(this["NumberOfSlipPrints"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("COM1")]
        public string Port
        {
            get
            {
                return ((string)(this["Port"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("115200")]
        public int BaudRate
        {
            get
            {
                return ((int)(this["BaudRate"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int Timeout
        {
            get
            {
                return ((int)(this["Timeout"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public int TimeoutBetweenOperations
        {
            get
            {
                return ((int)(this["TimeoutBetweenOperations"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int FirstResponseTimeoutPerSecond
        {
            get
            {
                return ((int)(this["FirstResponseTimeoutPerSecond"]));
            }
        }
    }
}
