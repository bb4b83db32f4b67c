// Stand-in for the SIMPL# runtime of a Crestron control processor, not the runtime itself: only the
// members that the NAD AVR library calls, doing their work with .NET's own sockets, timers and
// locks so that the library builds, runs and is tested on a machine with no processor.
using System;
using System.Net.Sockets;
using System.Threading;

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public static class ErrorLog
    {
        public static void Notice(string message)
        {
            Console.Error.WriteLine(message);
        }

        /// <summary>
        /// Runs a callback on a runtime thread; as on the processor, an exception in it is logged
        /// and ends only that callback, not the program.
        /// </summary>
        internal static void RunCallback(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Notice("Exception in callback: " + e);
            }
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    public class CTimer : IDisposable
    {
        private readonly Timer _timer;

        /// <summary>
        /// Calls back after dueTime ms, then every repeatPeriod ms.
        /// </summary>
        public CTimer(CTimerCallbackFunction callback, object userObject, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(state => ErrorLog.RunCallback(() => callback(state)), userObject, dueTime, repeatPeriod);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }

    public class CCriticalSection
    {
        private readonly object _lock = new object();

        public void Enter()
        {
            Monitor.Enter(_lock);
        }

        public void Leave()
        {
            Monitor.Exit(_lock);
        }
    }
}

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient myTCPClient, SocketStatus clientSocketStatus);

    public delegate void TCPClientReceiveCallback(TCPClient myTCPClient, int numberOfBytesReceived);

    /// <summary>
    /// A TCP client over a real socket. Status changes are raised from ConnectToServer and from a
    /// receive that finds the peer gone; after Dispose nothing more is raised.
    /// </summary>
    public class TCPClient : IDisposable
    {
        private readonly string _address;
        private readonly int _port;
        private readonly object _lock = new object();
        private Socket _socket;
        private bool _disposed;

        public TCPClient(string addressToConnectTo, int port, int bufferSize)
        {
            _address = addressToConnectTo;
            _port = port;
            IncomingDataBuffer = new byte[bufferSize];
            ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public SocketStatus ClientStatus { get; private set; }

        public byte[] IncomingDataBuffer { get; private set; }

        public void ConnectToServer()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            SocketStatus status = SocketStatus.SOCKET_STATUS_CONNECTED;
            try
            {
                socket.Connect(_address, _port);
            }
            catch (SocketException)
            {
                socket.Dispose();
                status = SocketStatus.SOCKET_STATUS_CONNECT_FAILED;
            }
            lock (_lock)
            {
                if (_disposed)
                {
                    socket.Dispose();
                    return;
                }
                if (_socket != null)
                {
                    _socket.Dispose();
                }
                _socket = socket;
                ClientStatus = status;
            }
            RaiseStatus(status);
        }

        public void SendData(byte[] dataToSend, int lengthToSend)
        {
            try
            {
                _socket.Send(dataToSend, 0, lengthToSend, SocketFlags.None);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                ErrorLog.Notice("TCPClient: send failed: " + e.Message);
            }
        }

        /// <summary>
        /// Reads once in the background and calls back with the count, 0 when the peer has closed.
        /// </summary>
        public void ReceiveDataAsync(TCPClientReceiveCallback callback)
        {
            Socket socket;
            lock (_lock)
            {
                if (_disposed || ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    return;
                }
                socket = _socket;
            }
            ThreadPool.QueueUserWorkItem(state => ErrorLog.RunCallback(() => Receive(socket, callback)));
        }

        private void Receive(Socket socket, TCPClientReceiveCallback callback)
        {
            int count = 0;
            try
            {
                count = socket.Receive(IncomingDataBuffer);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
            lock (_lock)
            {
                // A socket that was disposed or replaced meanwhile reports nothing.
                if (_disposed || socket != _socket)
                {
                    return;
                }
                if (count == 0)
                {
                    socket.Dispose();
                    ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
                }
            }
            callback(this, count);
            if (count == 0)
            {
                RaiseStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
            }
        }

        private void RaiseStatus(SocketStatus status)
        {
            TCPClientSocketStatusChangeEventHandler handler = SocketStatusChange;
            if (handler != null)
            {
                handler(this, status);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                ClientStatus = SocketStatus.SOCKET_STATUS_NO_CONNECT;
                if (_socket != null)
                {
                    _socket.Dispose();
                }
            }
        }
    }
}
