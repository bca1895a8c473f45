/*
 * Installs the program by unpacking a zip embedded as a manifest resource into a chosen folder,
 * then optionally creates desktop and Start menu shortcuts. The integer paso drives a four-screen
 * wizard: Mostrar rebuilds the body for the current step, and Siguiente advances it. At step 1,
 * Siguiente starts a background thread that runs Extraer and Acceso and reports back to the window
 * through BeginInvoke. CarpetaExistente runs once in the constructor, reading existing shortcuts
 * to preselect a prior install folder and switch the wording to an update. Main also has two
 * windowless modes: /prueba runs only the extraction, and /captura renders each step to PNG files.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// Instalador sencillito de Fuente Musical DMX.
// Va dentro del paquete: paquete.zip con el programa, las canciones y los shows.

internal class Instalador : Form
{
    /// <summary>
    /// Shared palette: FONDO is the form background, PANEL the header, footer and text box, AZUL
    /// the primary button and the header base bar, CELESTE the subtitle and half the header bars.
    /// </summary>
    static readonly Color FONDO = Color.FromArgb(13, 21, 33);
    static readonly Color PANEL = Color.FromArgb(18, 28, 42);
    static readonly Color AZUL = Color.FromArgb(23, 105, 210);
    static readonly Color CELESTE = Color.FromArgb(121, 216, 255);

    Panel cabecera, cuerpo, pie;
    Label titulo, subtitulo, estado;
    Button bAtras, bSiguiente, bCancelar;
    TextBox carpeta;
    CheckBox chkEscritorio, chkMenu, chkAbrir;
    ProgressBar barra;
    int paso;        // 0 bienvenida, 1 carpeta, 2 instalando, 3 final
    /// <summary>
    /// Written by the worker thread before it queues the switch to step 3, then read by the final
    /// screen and by Siguiente to decide whether to launch the program.
    /// </summary>
    bool instalado;
    /// <summary>
    /// True only when a shortcut resolved to an existing target file; it changes the step 1 texts
    /// and skips the non-empty folder prompt.
    /// </summary>
    bool yaInstalada;

    /// <summary>
    /// Checks the desktop shortcut first, then the Start menu one, and returns the folder of the
    /// first target that still exists. Any COM or file error on one shortcut is swallowed, so the
    /// next one is tried; null means no prior install was found.
    /// </summary>
    static string CarpetaExistente()
    {
        string[] accesos = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fuente Musical DMX.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Fuente Musical DMX.lnk")
        };
        foreach (string l in accesos)
        {
            try
            {
                if (!File.Exists(l)) continue;
                // Late-bound COM through dynamic; CreateShortcut on an existing .lnk opens it so
                // its TargetPath can be read.
                dynamic s = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
                string dest = s.CreateShortcut(l).TargetPath;
                if (!string.IsNullOrEmpty(dest) && File.Exists(dest)) return Path.GetDirectoryName(dest);
            }
            catch { }
        }
        return null;
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Prueba sin interfaz: Instalador.exe /prueba "carpeta destino"
        // Reproduce EXACTAMENTE la extraccion de la instalacion con interfaz.
        if (args.Length == 2 && args[0] == "/prueba")
        {
            // A null callback means no progress is reported, and no window is ever created in this
            // mode.
            Extraer(args[1], null);
            return;
        }
        // Visual styles must be enabled before any form exists, so this precedes both the capture
        // form and Application.Run.
        Application.EnableVisualStyles();
        // Captura sin interfaz: Instalador.exe /captura "carpeta base"
        if (args.Length == 2 && args[0] == "/captura")
        {
            var cap = new Instalador();
            cap.StartPosition = FormStartPosition.Manual;
            // Shown far off-screen so the window gets a handle and can be drawn without being
            // visible.
            cap.Location = new Point(-3000, -3000);
            cap.Show();
            // Forces each of the four steps in turn, with instalado set so step 3 shows the
            // success text. A base of "out\cap" yields cap_0.png through cap_3.png.
            for (int pasoCap = 0; pasoCap < 4; pasoCap++)
            {
                cap.paso = pasoCap;
                cap.instalado = true;
                cap.Mostrar();
                // Lets pending layout and paint messages run, so the bitmap shows the rebuilt
                // controls.
                Application.DoEvents();
                using (var bmp = new Bitmap(cap.Width, cap.Height))
                {
                    cap.DrawToBitmap(bmp, new Rectangle(0, 0, cap.Width, cap.Height));
                    bmp.Save(args[1] + "_" + pasoCap + ".png");
                }
            }
            cap.Close();
            return;
        }
        Application.Run(new Instalador());
    }

    /// <summary>
    /// Builds the fixed header and footer plus a body panel whose contents Mostrar replaces on
    /// every step.
    /// </summary>
    Instalador()
    {
        Text = "Instalar Fuente Musical DMX";
        ClientSize = new Size(640, 440);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = FONDO; ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        cabecera = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = PANEL };
        cabecera.Paint += (s, e) =>
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Five decorative bars with round caps. For i = 2, the height is 54, so the bar spans
            // y 24 to 78 at x 584, and the 12-pixel circle at (581, 18) sits centred on its top.
            // Odd indices are drawn pink.
            int[] h = { 26, 40, 54, 40, 26 };
            for (int i = 0; i < h.Length; i++)
            {
                using (var b = new SolidBrush(i % 2 == 1 ? Color.FromArgb(255, 79, 163) : CELESTE))
                {
                    g.FillRectangle(b, 560 + i * 12, 78 - h[i], 6, h[i]);
                    g.FillEllipse(b, 557 + i * 12, 72 - h[i], 12, 12);
                }
            }
            // Base line under the bars, spanning x 550 to 616.
            using (var b = new SolidBrush(AZUL)) g.FillRectangle(b, 550, 78, 66, 6);
        };
        titulo = new Label { Left = 24, Top = 16, Width = 520, Height = 36, Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = Color.White, BackColor = PANEL };
        subtitulo = new Label { Left = 26, Top = 54, Width = 520, Height = 30, ForeColor = CELESTE, BackColor = PANEL };
        cabecera.Controls.Add(titulo); cabecera.Controls.Add(subtitulo);

        pie = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = PANEL };
        bCancelar = Boton("Cancelar", 520);
        bSiguiente = Boton("Siguiente >", 400); bSiguiente.BackColor = AZUL;
        bAtras = Boton("< Atrás", 290);
        bCancelar.Click += (s, e) => Close();
        // Mientras instala no se cierra: el hilo aún escribe y avisa a la ventana.
        FormClosing += (s, e) => e.Cancel = paso == 2;
        // Back is visible only at step 1, so this only ever returns to step 0.
        bAtras.Click += (s, e) => { paso--; Mostrar(); };
        bSiguiente.Click += (s, e) => Siguiente();
        pie.Controls.AddRange(new Control[] { bAtras, bSiguiente, bCancelar });

        cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 18, 26, 10) };
        // WinForms docks the most recently added controls first, so the header and footer added
        // after the body claim their edges and the body fills what remains.
        Controls.Add(cuerpo);
        Controls.Add(pie);
        Controls.Add(cabecera);

        string existente = CarpetaExistente();
        // With no prior install, the default is a program folder under the user's Documents.
        carpeta = new TextBox { Text = existente ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Fuente Musical DMX"), Width = 470, BackColor = PANEL, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        yaInstalada = existente != null;
        chkEscritorio = Check("Crear un acceso directo en el escritorio", true);
        chkMenu = Check("Añadir al menú Inicio", true);
        chkAbrir = Check("Abrir Fuente Musical DMX al terminar", true);
        // Range 0–1000 gives tenths of a percent; the worker scales its count into this range.
        barra = new ProgressBar { Width = 586, Height = 26, Minimum = 0, Maximum = 1000 };
        estado = new Label { Width = 586, Height = 60, ForeColor = Color.FromArgb(184, 197, 214) };

        Mostrar();
    }

    /// <summary>
    /// Footer buttons at fixed x offsets inside the 640-wide footer, all at the same top.
    /// </summary>
    Button Boton(string t, int x)
    {
        var b = new Button { Text = t, Left = x, Top = 14, Width = 104, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(41, 59, 85), ForeColor = Color.White };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }
    CheckBox Check(string t, bool v) { return new CheckBox { Text = t, Checked = v, AutoSize = true, ForeColor = Color.White }; }
    Label Texto(string t, int alto) { return new Label { Text = t, Width = 586, Height = alto, ForeColor = Color.FromArgb(214, 224, 236) }; }

    /// <summary>
    /// Clears the body and rebuilds a new FlowLayoutPanel each call. The shared text box,
    /// checkboxes, bar and status label are re-added rather than recreated, so their values survive
    /// moving back and forth. Button states are reset first, then overridden per step.
    /// </summary>
    void Mostrar()
    {
        cuerpo.Controls.Clear();
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        cuerpo.Controls.Add(panel);
        bAtras.Visible = paso == 1;
        bCancelar.Visible = paso < 2;
        bSiguiente.Enabled = true;
        if (paso == 0)
        {
            titulo.Text = "¡Hola! Bienvenido a Fuente Musical DMX";
            subtitulo.Text = "El programa para crear y reproducir shows con tu fuente";
            panel.Controls.Add(Texto("Este asistente va a instalar en tu ordenador:", 26));
            panel.Controls.Add(Texto("   •  El programa Fuente Musical DMX (control, timeline, pantalla de agua y DMX)\n   •  Exportar e importar shows de Sunlite\n   •  El programa v15 para el Arduino Mega (DMX sin módulo, dirección cambiable)\n   •  Las canciones de prueba y más de 200 shows\n   •  Las imágenes para la pantalla de agua y los vídeos de ayuda\n   •  La guía de las librerías de Sunlite (LIBRERIAS_SUNLITE.txt)", 140));
            panel.Controls.Add(Texto("Pulsa «Siguiente» para continuar.", 30));
            bSiguiente.Text = "Siguiente >";
        }
        else if (paso == 1)
        {
            titulo.Text = yaInstalada ? "Actualizar Fuente Musical DMX" : "¿Dónde la instalo?";
            subtitulo.Text = yaInstalada ? "Ya la tienes instalada: se actualizará la misma" : "Elige la carpeta y los accesos directos";
            panel.Controls.Add(Texto(yaInstalada ? "Se actualizará el programa que ya tienes (no se crea otra copia y tus shows no se tocan):" : "Carpeta de instalación:", yaInstalada ? 40 : 24));
            var fila = new FlowLayoutPanel { Width = 590, Height = 36, FlowDirection = FlowDirection.LeftToRight };
            var boton = new Button { Text = "Cambiar…", Width = 100, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(41, 59, 85) };
            boton.Click += (s, e) => {
                // The dialog opens at the parent of the current path, and the program folder name
                // is appended to the choice: picking D:\Apps gives D:\Apps\Fuente Musical DMX.
                using (FolderBrowserDialog fb = new FolderBrowserDialog { Description = "Carpeta donde instalar Fuente Musical DMX", SelectedPath = Path.GetDirectoryName(carpeta.Text) })
                    if (fb.ShowDialog() == DialogResult.OK) carpeta.Text = Path.Combine(fb.SelectedPath, "Fuente Musical DMX");
            };
            fila.Controls.Add(carpeta); fila.Controls.Add(boton);
            panel.Controls.Add(fila);
            panel.Controls.Add(Texto("Espacio necesario: unos 300 MB.", 34));
            panel.Controls.Add(chkEscritorio);
            panel.Controls.Add(chkMenu);
            bSiguiente.Text = "Instalar";
        }
        else if (paso == 2)
        {
            titulo.Text = "Instalando…";
            subtitulo.Text = "Copiando el programa, las canciones y los shows";
            panel.Controls.Add(Texto("Espera un momento, por favor.", 34));
            panel.Controls.Add(barra);
            panel.Controls.Add(estado);
            bSiguiente.Enabled = false; bAtras.Visible = false; bCancelar.Visible = false;
        }
        else
        {
            titulo.Text = instalado ? "¡Listo!" : "No se ha podido instalar";
            subtitulo.Text = instalado ? "Fuente Musical DMX ya está instalada" : "Algo ha fallado";
            // On failure this shows estado.Text, which the worker replaced with the error message.
            panel.Controls.Add(Texto(instalado
                ? "Fuente Musical DMX se ha instalado en:\n" + carpeta.Text + "\n\nPara abrirla: doble clic en «Fuente Musical DMX» del escritorio o del menú Inicio.\nLas instrucciones están en LEEME.txt, dentro de la carpeta."
                : estado.Text, 150));
            if (instalado) panel.Controls.Add(chkAbrir);
            bSiguiente.Text = "Terminar"; bSiguiente.Enabled = true; bCancelar.Visible = false;
        }
    }

    /// <summary>
    /// Step 0 moves to 1, step 1 validates and starts the install, and step 3 optionally launches
    /// the program and closes. At step 2 the button is disabled.
    /// </summary>
    void Siguiente()
    {
        if (paso == 0) { paso = 1; Mostrar(); return; }
        if (paso == 1)
        {
            // Fewer than four characters is rejected, which covers an empty path or a bare drive
            // root such as "C:\".
            string destino = carpeta.Text.Trim();
            if (destino.Length < 4) { MessageBox.Show("Elige una carpeta válida.", "Fuente Musical DMX"); return; }
            // The confirmation appears only for a fresh install into an existing non-empty folder;
            // answering No keeps the user on step 1.
            if (!yaInstalada && Directory.Exists(destino) && Directory.GetFileSystemEntries(destino).Length > 0
                && MessageBox.Show("La carpeta ya existe y tiene archivos.\nLos archivos del programa se actualizarán; tus shows guardados no se borran.\n\n¿Continuar?",
                    "Fuente Musical DMX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            paso = 2; Mostrar();
            var hilo = new System.Threading.Thread(() =>
            {
                try
                {
                    // The callback runs on the worker thread, so UI updates are queued to the
                    // window with BeginInvoke.
                    Extraer(destino, (hechos, total, nom) => BeginInvoke((Action)(() =>
                    {
                        // The 1000L keeps the product in long, and Math.Max avoids dividing by
                        // zero on an empty package. Example: 50 of 200 gives 250, a quarter of the
                        // bar.
                        barra.Value = (int)(1000L * hechos / Math.Max(1, total));
                        estado.Text = hechos + " de " + total + " archivos\n" + nom;
                    })));
                    // Shortcuts are created only after extraction finished without throwing; a
                    // failure here also lands in the catch.
                    string exe = Path.Combine(destino, "Fuente Musical DMX.exe");
                    if (chkEscritorio.Checked)
                        Acceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fuente Musical DMX.lnk"), exe, destino);
                    if (chkMenu.Checked)
                        Acceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Fuente Musical DMX.lnk"), exe, destino);
                    instalado = true;
                }
                catch (Exception ex)
                {
                    instalado = false;
                    BeginInvoke((Action)(() => estado.Text = "Error: " + ex.Message));
                }
                // Runs after success or failure, and leaving step 2 lets FormClosing allow the
                // window to close again.
                BeginInvoke((Action)(() => { paso = 3; Mostrar(); }));
            }) { IsBackground = true };
            hilo.Start();
            return;
        }
        if (paso == 3)
        {
            // The program starts with its own folder as working directory; any launch error is
            // ignored and the wizard still closes.
            if (instalado && chkAbrir.Checked)
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(carpeta.Text, "Fuente Musical DMX.exe")) { WorkingDirectory = carpeta.Text }); } catch { }
            Close();
        }
    }

    /// <summary>
    /// Entries are processed in archive order. hechos counts every entry, including skipped and
    /// directory ones, so the final callback reports total of total.
    /// </summary>
    static void Extraer(string destino, Action<int, int, string> progreso)
    {
        Directory.CreateDirectory(destino);
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("paquete.zip"))
        using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
        {
            int total = z.Entries.Count, hechos = 0;
            // Exactly one trailing separator, so "C:\A\" does not match paths under "C:\AB".
            string baseFull = Path.GetFullPath(destino).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry e in z.Entries)
            {
                hechos++;
                string ruta = Path.GetFullPath(Path.Combine(destino, e.FullName));
                if (!ruta.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) continue;   // protección Zip Slip
                // Entries ending in a slash are directory entries and have no content to extract.
                if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(ruta); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                // Reinstalar NO debe destruir los shows que el usuario ha guardado: los shows del paquete
                // solo se copian si no existían (en una instalación nueva entran todos).
                bool protegido = e.FullName.Replace('\\', '/').StartsWith("shows/", StringComparison.OrdinalIgnoreCase);
                if (!protegido || !File.Exists(ruta))
                {
                    // Overwrite is on, so non-protected files are always replaced with the
                    // packaged version.
                    try { e.ExtractToFile(ruta, true); }
                    catch (IOException)
                    {
                        // El programa está abierto desde esa carpeta (Windows no deja sobrescribir un
                        // .exe en ejecución): se aparta, con copia de seguridad, y se escribe el nuevo.
                        string apartado = Path.Combine(Path.GetDirectoryName(ruta), "codigo",
                            Path.GetFileNameWithoutExtension(ruta) + " (version anterior " + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ")" + Path.GetExtension(ruta));
                        Directory.CreateDirectory(Path.GetDirectoryName(apartado));
                        File.Move(ruta, apartado);
                        e.ExtractToFile(ruta, true);
                    }
                }
                // Reported after each entry, including protected and skipped ones.
                if (progreso != null) progreso(hechos, total, e.FullName);
            }
        }
    }

    /// <summary>
    /// Creates or overwrites the .lnk at lnk. The ",0" suffix selects the first icon in the target
    /// executable.
    /// </summary>
    static void Acceso(string lnk, string destino, string carpeta)
    {
        dynamic s = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic ac = s.CreateShortcut(lnk);
        ac.TargetPath = destino; ac.WorkingDirectory = carpeta;
        ac.IconLocation = destino + ",0"; ac.Description = "Fuente Musical DMX";
        ac.Save();
    }
}
