/*
 * Reads weights from a serial scale. Conectar opens the port and subscribes OnDataReceived, which
 * adds incoming text to a shared buffer and asks BasculaWeightParser for the latest value in the
 * configured unit. Callers on other threads read PesoActual and RecibiendoDatos under the same
 * _lock the handler writes under. Conectar first calls Desconectar, so a reconnect releases the
 * previous port before opening a new one.
 */
using ZenviRel.Core;
using System;
using System.IO.Ports;

namespace ZenviRel.Services
{
    public class BasculaSerial : IDisposable
    {
        private SerialPort _port;
        private readonly object _lock = new object();
        private decimal _peso;
        private string _buffer = "";
        private DateTime _ultimoDato = DateTime.MinValue;
        private string _unidad = "kg";

        public decimal PesoActual { get { lock (_lock) return _peso; } }
        public bool Conectada { get { return _port != null && _port.IsOpen; } }
        /// <summary>
        /// True only if a chunk arrived in the last 3 seconds; since Conectar sets _ultimoDato to
        /// MinValue, it stays false until the first data comes in.
        /// </summary>
        public bool RecibiendoDatos { get { lock (_lock) return (DateTime.Now - _ultimoDato).TotalSeconds < 3; } }
        public string PuertoActual { get { return _port == null ? null : _port.PortName; } }

        public static string[] ListarPuertos()
        {
            try { return SerialPort.GetPortNames(); }
            catch { return new string[0]; }
        }

        public void Conectar(string puerto, int baud, string unidad)
        {
            Desconectar();
            if (string.IsNullOrWhiteSpace(puerto)) throw new ArgumentException("Puerto no especificado.");
            _unidad = string.IsNullOrWhiteSpace(unidad) ? "kg" : unidad;
            // Clears the previous port's reading so an old weight is not reported after
            // reconnecting.
            lock (_lock) { _buffer = ""; _peso = 0; _ultimoDato = DateTime.MinValue; }
            _port = new SerialPort(puerto, baud, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 600,
                WriteTimeout = 600,
                DtrEnable = true,
                RtsEnable = true
            };
            _port.DataReceived += OnDataReceived;
            _port.Open();
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                string data = _port.ReadExisting();
                if (string.IsNullOrEmpty(data)) return;
                lock (_lock)
                {
                    _buffer += data;
                    // Past 4096 characters only the last 512 are kept, e.g. 4100 shrink to 512,
                    // which bounds memory and keeps the newest frames for the parser.
                    if (_buffer.Length > 4096) _buffer = _buffer.Substring(_buffer.Length - 512);
                    _ultimoDato = DateTime.Now;
                    decimal valor;
                    // _peso changes only when the parser finds a value; otherwise the last weight
                    // stays.
                    if (BasculaWeightParser.TryExtraer(_buffer, _unidad, out valor))
                        _peso = valor;
                }
            }
            catch { /* un puerto cerrando no debe tumbar la app */ }
        }

        public void Desconectar()
        {
            try
            {
                if (_port != null)
                {
                    _port.DataReceived -= OnDataReceived;
                    if (_port.IsOpen) _port.Close();
                    _port.Dispose();
                }
            }
            catch { }
            _port = null;
        }

        public void Dispose()
        {
            Desconectar();
        }
    }
}
