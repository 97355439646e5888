using System.Drawing;
using System.Windows.Forms;

namespace FenriRia.Motor;

/// <summary>
/// El cartel en la pantalla del equipo de una copia en curso: el título, el archivo y el porcentaje, con un botón
/// para cancelarla; al terminar dice que está lista y se cierra solo. Como <see cref="AvisoConexion"/>, corre en su
/// propio hilo STA, siempre encima y sin quitar el foco.
/// </summary>
public sealed class VentanaAvance : IDisposable
{
	Form? _ventana;
	Label? _titulo, _archivo, _porcentaje;
	Button? _cancelar;
	System.Windows.Forms.Timer? _cierre;
	Action? _alCancelar;
	Thread? _hilo;
	(string, string, long)? _mostrado;
	readonly ManualResetEventSlim _lista = new();

	/// <summary>Muestra o pone al día la copia: título, archivo y porcentaje, con el botón que la cancela.</summary>
	public void Avance(string sentido, string archivo, long hecho, long total, Action cancelar)
	{
		long porcentaje = total > 0 ? Math.Clamp(hecho * 100 / total, 0, 100) : 0;
		// Solo se molesta a la ventana cuando cambia lo que se ve.
		lock (_lista)
		{
			if (_mostrado == (sentido, archivo, porcentaje)) return;
			_mostrado = (sentido, archivo, porcentaje);
		}
		EnVentana(() =>
		{
			_alCancelar = cancelar;
			Mostrar(sentido, archivo, $"{porcentaje} %", conBoton: true);
		});
	}

	/// <summary>Muestra el final de la copia y se cierra sola a los pocos segundos.</summary>
	public void Lista(string titulo, string archivo)
	{
		lock (_lista) _mostrado = null;
		EnVentana(() =>
		{
			Mostrar(titulo, archivo, "100 %", conBoton: false);
			_cierre!.Start();
		});
	}

	/// <summary>Quita el cartel ahora.</summary>
	public void Quitar()
	{
		lock (_lista) _mostrado = null;
		if (_hilo is not null) EnVentana(() => { _cierre!.Stop(); _ventana!.Hide(); });
	}

	void Mostrar(string titulo, string archivo, string porcentaje, bool conBoton)
	{
		_cierre!.Stop();
		_titulo!.Text = titulo;
		_archivo!.Text = archivo;
		_porcentaje!.Text = porcentaje;
		_cancelar!.Visible = conBoton;
		if (!_ventana!.Visible) _ventana.Show();
	}

	/// <summary>Corre en el hilo de la ventana, creándola la primera vez.</summary>
	void EnVentana(Action accion)
	{
		lock (this)
		{
			if (_hilo is null)
			{
				_hilo = new Thread(() =>
				{
					try
					{
						Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
						_ventana = Crear();
						_ = _ventana.Handle;
						_lista.Set();
						Application.Run();
					}
					catch (Exception) { }
					_lista.Set();
				}) { IsBackground = true, Name = "avance" };
				_hilo.SetApartmentState(ApartmentState.STA);
				_hilo.Start();
			}
		}
		_lista.Wait(TimeSpan.FromSeconds(2));
		try { _ventana?.BeginInvoke(accion); }
		catch (InvalidOperationException) { }
	}

	Form Crear()
	{
		var tinto = Color.FromArgb(74, 27, 12);
		var crema = Color.FromArgb(246, 240, 237);
		var f = new AvisoConexion.Pestana
		{
			Text = "Copia de archivos",
			FormBorderStyle = FormBorderStyle.None,
			ShowInTaskbar = false,
			TopMost = true,
			StartPosition = FormStartPosition.Manual,
			BackColor = crema,
			ClientSize = new Size(340, 96),
		};
		_titulo = new Label { Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = tinto,
			Bounds = new Rectangle(0, 0, 340, 30), Padding = new Padding(10, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
		_archivo = new Label { Font = new Font("Segoe UI", 9f), ForeColor = tinto, AutoEllipsis = true, Bounds = new Rectangle(12, 38, 316, 20) };
		_porcentaje = new Label { Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = tinto, Bounds = new Rectangle(12, 64, 200, 22) };
		_cancelar = new Button { Text = "Cancelar", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(216, 90, 48), ForeColor = Color.White,
			Bounds = new Rectangle(240, 60, 88, 28) };
		_cancelar.FlatAppearance.BorderSize = 0;
		// Corre en el hilo del cartel, no en el de la copia.
		_cancelar.Click += (_, _) => _alCancelar?.Invoke();
		f.Controls.AddRange([_titulo, _archivo, _porcentaje, _cancelar]);
		_cierre = new System.Windows.Forms.Timer { Interval = 4000 };
		_cierre.Tick += (_, _) => { _cierre.Stop(); f.Hide(); };
		// Abajo a la izquierda: los avisos de conexión están apilados a la derecha.
		Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
		f.Location = new Point(area.Left + 12, area.Bottom - f.Height - 12);
		return f;
	}

	/// <summary>Cierra el cartel y termina su hilo.</summary>
	public void Dispose()
	{
		if (_hilo is null) return;
		_lista.Wait(TimeSpan.FromSeconds(2));
		try { _ventana?.BeginInvoke(() => { _ventana.Close(); Application.ExitThread(); }); }
		catch (InvalidOperationException) { }
	}
}
