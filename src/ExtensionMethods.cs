/*
 * Turns ESignature status, device info, actions and signature field settings into single-line
 * text, with one Output extension for each type; none keeps state, so calls can come in any order.
 */
using Epic.ESignature.Interfaces;

namespace TopazHD
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// When DeviceException is null, Exc and Msg both print empty and only the state remains.
        /// </summary>
        public static string Output(this DeviceStatus status) =>
            $"State: {status.ConnectionState}, Exc: {(status.DeviceException != null ? status.DeviceException.ExceptionClass.ToString() : "")}, Msg: {(status.DeviceException != null ? status.DeviceException?.Message : "")}";

        public static string Output(this DeviceInfo info) =>
            $"Name: {info.Name}; DisplayName: {info.DisplayName}; Version: {info.VersionInfo}; ModelInfo: {info.ModelInfo}";

        public static string Output(this DoAction doAction)
        {
            // Null arguments give null, which the interpolation prints as empty.
            string processedActionArguments = doAction.ActionArguments != null ? 
                string.Join(",", doAction.ActionArguments) : null;             
            return $"ActionName: {doAction.ActionName}; Parameters: {processedActionArguments}";
        }

        public static string Output(this SignatureFieldInfo fieldInfo) =>
            $"Prv: {fieldInfo.PreviousEnabled}; Nxt: {fieldInfo.NextEnabled}; W: {fieldInfo.Width}; H: {fieldInfo.Height}; Txt: {fieldInfo.DeviceText}";
    }
}
