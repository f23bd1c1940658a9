// Stand-in for Epic Hyperdrive's e-signature interface assembly (Epic.ESignature.Interfaces).
// It belongs to the host, which can't be had here: this holds only the members that TopazHD uses.
using System;
using System.Collections.Generic;

namespace Epic.ESignature.Interfaces
{
    public interface IESignatureDevice
    {
        event EventHandler<StatusChangedEventArgs> StatusChangedHandler;
        event EventHandler<SignatureDataChangedEventArgs> SignatureDataChangedHandler;
        event EventHandler<UserActionEventArgs> UserActionHandler;
        event EventHandler<DoActionEventArgs> DoActionHandler;

        DeviceInfo Info { get; }
        DeviceStatus Status { get; }
        void Destroy();
        void Connect(out DeviceStatus deviceStatus);
        void Disconnect(out DeviceStatus deviceStatus);
        bool Activate(SignatureFieldInfo signatureFieldInfo, out DeviceStatus deviceStatus);
        bool Deactivate(out DeviceStatus deviceStatus);
        bool DoAction(DoAction action, out DeviceStatus deviceStatus);
        string ReconstructImage(ReconstructionData reconstructionData, out DeviceStatus deviceStatus);
    }

    public enum ConnectionState
    {
        DISCONNECTED,
        CONNECTING,
        CONNECTED,
        DISCONNECTING
    }

    public enum ExceptionClass
    {
        WARNING,
        ERROR
    }

    public enum UserAction
    {
        Ok,
        Clear,
        Reject,
        Back,
        Close
    }

    public class DeviceException : Exception
    {
        public DeviceException(ExceptionClass exceptionClass, string message) : base(message)
        {
            ExceptionClass = exceptionClass;
        }

        public ExceptionClass ExceptionClass { get; }
    }

    public struct DeviceStatus
    {
        public DeviceStatus(ConnectionState connectionState, DeviceException deviceException)
        {
            ConnectionState = connectionState;
            DeviceException = deviceException;
        }

        public ConnectionState ConnectionState { get; }
        public DeviceException DeviceException { get; }

        public static bool operator ==(DeviceStatus a, DeviceStatus b) =>
            a.ConnectionState == b.ConnectionState && a.DeviceException == b.DeviceException;

        public static bool operator !=(DeviceStatus a, DeviceStatus b) => !(a == b);

        public override bool Equals(object obj) => obj is DeviceStatus other && this == other;

        public override int GetHashCode() => ConnectionState.GetHashCode();
    }

    public class DeviceInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string VersionInfo { get; set; }
        public string ModelInfo { get; set; }
    }

    public struct SignatureFieldInfo
    {
        public SignatureFieldInfo(bool previousEnabled, bool nextEnabled, int width, int height, string deviceText)
        {
            PreviousEnabled = previousEnabled;
            NextEnabled = nextEnabled;
            Width = width;
            Height = height;
            DeviceText = deviceText;
        }

        public bool PreviousEnabled { get; }
        public bool NextEnabled { get; }
        public int Width { get; }
        public int Height { get; }
        public string DeviceText { get; }
    }

    public class ReconstructionData
    {
        public string AuthenticationData { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct SignatureData
    {
        public SignatureData(string image, string authenticationData)
        {
            Image = image;
            AuthenticationData = authenticationData;
        }

        public string Image { get; }
        public string AuthenticationData { get; }
    }

    public struct UserActionData
    {
        public UserActionData(UserAction action, SignatureData? signatureData)
        {
            Action = action;
            SignatureData = signatureData;
        }

        public UserAction Action { get; }
        public SignatureData? SignatureData { get; }
    }

    public class DoAction
    {
        public DoAction(string actionName, List<string> actionArguments)
        {
            ActionName = actionName;
            ActionArguments = actionArguments;
        }

        public string ActionName { get; }
        public List<string> ActionArguments { get; }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(ConnectionState connectionState, DeviceException deviceException)
        {
            Status = new DeviceStatus(connectionState, deviceException);
        }

        public DeviceStatus Status { get; }
        public bool ReturnValue { get; set; }
    }

    public class SignatureDataChangedEventArgs : EventArgs
    {
        public SignatureDataChangedEventArgs(string image, string authenticationData)
        {
            Data = new SignatureData(image, authenticationData);
        }

        public SignatureData Data { get; }
        public bool ReturnValue { get; set; }
    }

    public class UserActionEventArgs : EventArgs
    {
        public UserActionEventArgs(UserAction action, SignatureData? signatureData)
        {
            Data = new UserActionData(action, signatureData);
        }

        public UserActionData Data { get; }
        public bool ReturnValue { get; set; }
    }

    public class DoActionEventArgs : EventArgs
    {
        public DoActionEventArgs(DoAction action)
        {
            Action = action;
        }

        public DoActionEventArgs(string actionName, List<string> actionArguments)
            : this(new DoAction(actionName, actionArguments))
        {
        }

        public DoAction Action { get; }
        public string ActionResponse { get; set; }
        public bool ReturnValue { get; set; }
    }
}
