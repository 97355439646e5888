using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FenriRia.Motor;

/// <summary>
/// Sonido del equipo remoto: su salida de audio se lee por WASAPI loopback, se convierte a 48 kHz
/// estéreo, se codifica en Opus en cuadros de 960 muestras y cada paquete se entrega a quien lo
/// envía. La conversión es un remuestreo lineal.
/// </summary>
public sealed class AudioRemoto : IDisposable
{
	public const int Frecuencia = 48000;
	public const int Canales = 2;
	public const int Cuadro = 960;

	readonly WasapiLoopbackCapture _captura;
	readonly IOpusEncoder _opus;
	readonly Action<uint, byte[]> _enviar;

	// el remuestreo sigue leyendo donde se quedó entre cuadros de audio
	int _n;
	double _posicion;
	float _ultimoI, _ultimoD;
	/// <summary>
	/// One Opus frame of interleaved stereo: 960 pairs, 1920 floats, 20 ms at 48 kHz.
	/// </summary>
	readonly float[] _pendiente = new float[Cuadro * Canales];
	readonly byte[] _salida = new byte[4000];

	public AudioRemoto(Action<uint, byte[]> enviar)
	{
		_enviar = enviar;
		_opus = OpusCodecFactory.CreateEncoder(Frecuencia, Canales, OpusApplication.OPUS_APPLICATION_AUDIO);
		// la que toque el sistema, la salida predeterminada
		_captura = new WasapiLoopbackCapture();
		_captura.DataAvailable += Datos;
		_captura.StartRecording();
	}

	public string Formato => $"{_captura.WaveFormat.SampleRate} Hz, {_captura.WaveFormat.Channels} canales, {_captura.WaveFormat.BitsPerSample} bits";

	void Datos(object? origen, WaveInEventArgs e)
	{
		var formato = _captura.WaveFormat;
		// Any other sample size drops the whole buffer, so it produces no audio.
		if (formato.BitsPerSample != 32 || e.BytesRecorded == 0) return; // solo muestras float de 32 bits

		int canales = formato.Channels;
		var muestras = MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded));
		int trozos = muestras.Length / canales;
		// Source frames advanced per output frame; at 44100 Hz this is 0.91875.
		double paso = formato.SampleRate / (double)Frecuencia;

		while (_posicion < trozos)
		{
			int i = (int)_posicion;
			float f = (float)(_posicion - i);
			// At the start of a buffer the previous frame is the last one of the buffer before,
			// saved below.
			float anteriorI = i == 0 ? _ultimoI : muestras[(i - 1) * canales];
			float anteriorD = i == 0 ? _ultimoD : muestras[(i - 1) * canales + (canales > 1 ? 1 : 0)];
			float actualI = muestras[i * canales];
			float actualD = muestras[i * canales + (canales > 1 ? 1 : 0)];

			_pendiente[_n++] = anteriorI + (actualI - anteriorI) * f;
			_pendiente[_n++] = anteriorD + (actualD - anteriorD) * f;

			if (_n >= _pendiente.Length)
			{
				int lon = _opus.Encode(_pendiente, Cuadro, _salida, _salida.Length);
				// Only the encoded bytes are copied out, because _salida is reused for the next
				// frame.
				if (lon > 0) _enviar(Cuadro, _salida[..lon]);
				_n = 0;
			}
			_posicion += paso;
		}
		// Keeps the fractional remainder so the next buffer continues where this one stopped.
		_posicion -= trozos;
		_ultimoI = muestras[(trozos - 1) * canales];
		_ultimoD = muestras[(trozos - 1) * canales + (canales > 1 ? 1 : 0)];
	}

	public void Dispose()
	{
		try { _captura.StopRecording(); } catch (Exception) { }
		_captura.Dispose();
	}
}
