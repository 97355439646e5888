using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenriRia.Motor;

/// <summary>
/// El aviso de que este equipo está siendo visto: arriba el tinto de marca con el nombre del
/// producto y » a la derecha, y bajo él quién entró y a qué hora, con un botón para desconectar
/// (o, en un intercambio de control, para recuperarlo). Pliega a una pestaña que cuelga del
/// borde derecho y se despliega al pulsarla.
/// </summary>
public sealed class AvisoConexion : IDisposable
{
	// corre en su propio hilo, con DPI por monitor. Una por conexión; las demás se apilan encima
	static readonly List<int> Lugares = [];
	public AvisoConexion(string quien, Action desconectar, bool intercambio = false)
	{
		int lugar;
		lock (Lugares)
		{
			// Takes the lowest free slot, so a slot left by a closed notice is reused and the
			// stack has no gaps.
			for (lugar = 0; Lugares.Contains(lugar); lugar++) { }
			Lugares.Add(lugar);
			_lugar = lugar;
		}
		// The form runs its own message loop on an STA thread; as a background thread it does not
		// keep the process alive.
		var hilo = new Thread(() => {
			try {
				Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
				_ventana = Crear(quien, desconectar, intercambio, lugar);
				// Set once the window is shown, so Dispose can send Close to a window that exists.
				_ventana.Shown += (_, _) => _lista.Set();
				Application.Run(_ventana);
			} catch (Exception) { }
			// Also set when creation fails, so Dispose does not wait out its timeout.
			_lista.Set();
		}) { IsBackground = true, Name = "aviso" };
		hilo.SetApartmentState(ApartmentState.STA);
		hilo.Start();
	}

	static Form Crear(string quien, Action desconectar, bool intercambio, int lugar)
	{
		var tinto = Color.FromArgb(74, 27, 12);
		var naranja = Color.FromArgb(216, 90, 48);
		var crema = Color.FromArgb(246, 240, 237);
		var atenuado = Color.FromArgb(107, 94, 88);

		var f = new Pestana
		{
			Text = "Conexión remota",
			FormBorderStyle = FormBorderStyle.None,
			ShowInTaskbar = false,
			TopMost = true,
			StartPosition = FormStartPosition.Manual,
			AutoScaleMode = AutoScaleMode.None,
			BackColor = crema,
		};

		// la franja de marca: el nombre del producto a la izquierda, la flecha que pliega a la derecha
		var marca = new Label
		{
			Text = "FenriRia",
			Font = new Font("Segoe UI", 10f, FontStyle.Bold),
			ForeColor = Color.White,
			BackColor = tinto,
			TextAlign = ContentAlignment.MiddleLeft,
		};
		var plegar = new Label
		{
			Text = "»",
			Font = new Font("Segoe UI", 12f, FontStyle.Bold),
			ForeColor = Color.White,
			BackColor = tinto,
			TextAlign = ContentAlignment.MiddleCenter,
			Cursor = Cursors.Hand,
		};
		var seccion = new Label
		{
			Text = intercambio ? "▾ Intercambio de control" : "▾ Lista de sesiones",
			Font = new Font("Segoe UI", 8.5f),
			ForeColor = atenuado,
			BackColor = crema,
			TextAlign = ContentAlignment.MiddleLeft,
		};
		var persona = new Label
		{
			Text = intercambio ? quien + " controla esta computadora" : quien,
			Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
			ForeColor = tinto,
			BackColor = crema,
			AutoEllipsis = true,
		};
		var desde = new Label
		{
			Text = $"Conectado desde las {DateTime.Now:HH:mm}",
			Font = new Font("Segoe UI", 8.5f),
			ForeColor = atenuado,
			BackColor = crema,
		};
		var boton = new Button
		{
			Text = intercambio ? "Recuperar el control" : "Desconectar",
			FlatStyle = FlatStyle.Flat,
			BackColor = naranja,
			ForeColor = Color.White,
			Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
			Cursor = Cursors.Hand,
		};
		boton.FlatAppearance.BorderSize = 0;
		// Runs on this notice's thread, not on the caller's.
		boton.Click += (_, _) => desconectar();

		// el rabo por el que se despliega de nuevo
		var pestana = new Label
		{
			Text = "‹",
			Font = new Font("Segoe UI", 12f, FontStyle.Bold),
			ForeColor = Color.White,
			BackColor = tinto,
			TextAlign = ContentAlignment.MiddleCenter,
			Cursor = Cursors.Hand,
		};

		f.Controls.AddRange([marca, plegar, seccion, persona, desde, boton, pestana]);
		new ToolTip().SetToolTip(pestana, intercambio ? "Intercambio de control" : "Conexión remota: " + quien);

		// A control exchange starts unfolded; an ordinary session starts as the tab.
		bool abierta = intercambio;
		void AjustarPanel()
		{
			// el panel y la ventana pliegan juntos; el porte está medido en píxeles lógicos (96 DPI)
			float e = f.DeviceDpi / 96f;
			// At 144 DPI e is 1.5, so the 320-wide panel becomes 480 pixels.
			int lado(float v) => (int)Math.Round(v * e);
			int ancho = abierta ? lado(320) : lado(16);
			int alto = abierta ? lado(124) : lado(40);
			f.ClientSize = new Size(ancho, alto);
			pestana.Visible = !abierta;
			marca.Visible = plegar.Visible = seccion.Visible = persona.Visible = desde.Visible = boton.Visible = abierta;
			if (abierta)
			{
				marca.Bounds = new Rectangle(lado(12), 0, ancho - lado(48), lado(34));
				plegar.Bounds = new Rectangle(ancho - lado(36), 0, lado(36), lado(34));
				seccion.Bounds = new Rectangle(lado(10), lado(36), ancho - lado(20), lado(22));
				int bw = intercambio ? lado(140) : lado(96);
				persona.Bounds = new Rectangle(lado(14), lado(60), ancho - lado(28), lado(22));
				desde.Bounds = new Rectangle(lado(14), lado(92), ancho - bw - lado(36), lado(20));
				boton.Bounds = new Rectangle(ancho - bw - lado(12), lado(86), bw, lado(28));
			}
			else pestana.Bounds = new Rectangle(0, 0, ancho, alto);
			int r = lado(abierta ? 14 : 10);
			using var g = new GraphicsPath();
			// Only the left corners are rounded; the right side stays square against the screen
			// edge.
			g.AddArc(0, 0, r, r, 180, 90);
			g.AddLine(ancho, 0, ancho, alto);
			g.AddArc(0, alto - r, r, r, 90, 90);
			g.CloseFigure();
			f.Region = new Region(g);
			// pegada al borde derecho, sobre la barra de tareas: el aviso estorba lo mínimo
			Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
			// Each slot is 132 logical pixels above the one before: the 124-high panel plus a gap.
			// Slot 0 is 12 above the work area bottom.
			f.Location = new Point(area.Right - ancho, area.Bottom - alto - lado(12) - lugar * lado(132));
			f.Invalidate();
		}

		void Plegar(object? s, EventArgs _) { abierta = !abierta; AjustarPanel(); }
		plegar.Click += Plegar;
		marca.Click += Plegar;
		pestana.Click += Plegar;
		f.Paint += (_, e) =>
		{
			if (!abierta) return;
			using var pincel = new SolidBrush(tinto);
			// Covers the full width, including the margin left of marca, at the strip's 34-pixel
			// height.
			e.Graphics.FillRectangle(pincel, 0, 0, f.ClientSize.Width, (int)Math.Round(34 * f.DeviceDpi / 96f));
		};
		f.Load += (_, _) => AjustarPanel();
		// Layout is redone on every DPI change, so sizes follow the monitor the window is on.
		f.DpiChanged += (_, _) => AjustarPanel();
		return f;
	}

	Form? _ventana;
	readonly int _lugar;
	readonly ManualResetEventSlim _lista = new();

	/// <summary>Quita el aviso: espera a que la ventana exista y le pide que se cierre.</summary>
	public void Dispose()
	{
		// The slot is freed first, so a notice opened meanwhile can take it.
		lock (Lugares) Lugares.Remove(_lugar);
		_lista.Wait(TimeSpan.FromSeconds(2));
		// Close has to run on the notice's own thread; BeginInvoke throws when the window has no
		// handle.
		try { _ventana?.BeginInvoke(() => _ventana.Close()); }
		catch (InvalidOperationException) { }
	}

	/// <summary>
	/// Pestaña que nunca se enfoca: aparece sin quitarle el foco al programa que se está usando.
	/// </summary>
	internal sealed class Pestana : Form
	{
		protected override bool ShowWithoutActivation => true;
		protected override CreateParams CreateParams
		{
			get
			{
				var c = base.CreateParams;
				c.ExStyle |= 0x00000080 | 0x08000000;
				return c;
			}
		}
	}
}
