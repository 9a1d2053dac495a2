/*
 * Registers two receipt settings on the settings service passed in, each with a default value and
 * a validator method, and returns that same service. The line length defaults to 40, and the user
 * text defaults to "Demo Store".
 */
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Engine.Plugin.Velnemex
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(
                SettingType.ReceiptLineLength, 
                "Number of characters in the receipt line",
                40,
                DataType.Integer, 
                ValidateReceiptLineWidth,
                false, 
                false,
                false));

            settingsService.AddSetting(new Setting(
                SettingType.UserText,
                "User name displayed on receipt", 
                "Demo Store", 
                DataType.String, 
                ValidateUserFieldOnReceipt,
                false,
                false,
                false));

            return settingsService;
        }

        private static bool ValidateUserFieldOnReceipt(object value)
        {
            value.ToString();
            return true;
        }

        /// <summary>
        /// Parses the string form of the value and throws ArgumentException rather than returning
        /// false when it is rejected, so only accepted values reach the return.
        /// </summary>
        private static bool ValidateReceiptLineWidth(object value)
        {
            int result;
            if (!int.TryParse(value.ToString(), out result))
                throw new ArgumentException("Line width must be an interger value.");
            // The lower bound is exclusive: "11" passes, while "10" throws, and so does "40.5"
            // because it fails the integer parse.
            if (result <= 10)
                throw new ArgumentException("Line width must be larger than 10");
            if (result > int.MaxValue)
                throw new ArgumentException("Line width can't be bigger than " + int.MaxValue + ".");
            return true;
        }
    }
}
