// Stand-in for the MelveDex engine (the host that loads the plug-in): its currencies and its settings store.
using System;
using System.Collections.Generic;

namespace MelveDex.Engine.Domain
{
    /// <summary>
    /// ISO 4217 codes with their numeric values.
    /// </summary>
    public enum CurrencyCode
    {
        Unknown = 0,
        DKK = 208,
        NOK = 578,
        SEK = 752,
        GBP = 826,
        USD = 840,
        EUR = 978,
    }

    public enum SettingType
    {
        ReceiptLineLength,
        UserText,
        MerchantId,
        IPAddress,
        Port,
    }

    public enum DataType
    {
        Integer,
        String,
    }

    public class Setting
    {
        /// <summary>
        /// The three flags are read by the engine's settings screen, which this stand-in does not have.
        /// </summary>
        public Setting(SettingType type, string description, object defaultValue, DataType dataType, Func<object, bool> validator, bool readOnly, bool hidden, bool encrypted)
        {
            this.Type = type;
            this.DefaultValue = defaultValue;
            this.Validator = validator;
        }

        public SettingType Type { get; }
        public object DefaultValue { get; }
        public Func<object, bool> Validator { get; }
    }

    public interface ISettingsService
    {
        void AddSetting(Setting setting);
        string GetValueString(SettingType type);
        int GetValueInt(SettingType type);
        void SetValue(SettingType type, object value);
    }

    /// <summary>
    /// The engine's store. A setting starts at its default value; reading one that was never added throws.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly Dictionary<SettingType, Setting> settings = new Dictionary<SettingType, Setting>();
        private readonly Dictionary<SettingType, object> values = new Dictionary<SettingType, object>();

        public void AddSetting(Setting setting)
        {
            settings[setting.Type] = setting;
            values[setting.Type] = setting.DefaultValue;
        }

        public string GetValueString(SettingType type)
        {
            return Convert.ToString(values[type]);
        }

        public int GetValueInt(SettingType type)
        {
            return Convert.ToInt32(values[type]);
        }

        /// <summary>
        /// Runs the setting's validator and stores the value only when it passes; the validator's
        /// exceptions reach the caller.
        /// </summary>
        public void SetValue(SettingType type, object value)
        {
            if (settings[type].Validator(value))
            {
                values[type] = value;
            }
        }
    }
}
