/*
 * These tests drive the compiled Instalador assembly from outside. Private fields and methods are
 * reached by reflection through T and P. The silent and capture modes run as a separate mono
 * process, while the wizard runs in this process as a shown Form that is pumped with
 * Application.DoEvents. Each test uses fresh random temporary paths, and Paquete checks what was
 * installed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Pruebas del Instalador compilado: sus miembros son privados y se alcanzan por reflexión.
public class InstaladorTests
{
    static readonly Type T = Assembly.Load("Instalador").GetType("Instalador");
    /// <summary>
    /// Static and Instance are combined so one flag set finds both the static Extraer, which is
    /// invoked with a null target, and the form's instance fields.
    /// </summary>
    const BindingFlags P = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Only a path is built; nothing is created there, so the installer must create the folder
    /// itself.
    /// </summary>
    static string Temporal() { return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()); }
    static object Campo(object o, string n) { return T.GetField(n, P).GetValue(o); }
    /// <summary>
    /// The second argument is always passed as null; exceptions thrown inside arrive wrapped by
    /// Invoke.
    /// </summary>
    static void Extraer(string destino) { T.GetMethod("Extraer", P).Invoke(null, new object[] { destino, null }); }
    static void Paquete(string d)
    {
        foreach (string f in new[] { "Fuente Musical DMX.exe", "LEEME.txt", "shows/ejemplo.txt" })
            Assert.True(File.Exists(Path.Combine(d, f)), f);
    }
    static void Ejecutar(string opcion, string ruta)
    {
        // The assembly path and the destination are quoted so that paths with spaces reach the
        // installer as single arguments.
        var p = Process.Start(new ProcessStartInfo("mono", "\"" + T.Assembly.Location + "\" " + opcion + " \"" + ruta + "\"") { UseShellExecute = false });
        // The process gets at most 60000 ms; on timeout the assertion fails without killing it.
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
    }
    // El asistente como lo usa una persona: carpeta, accesos, «Siguiente» dos veces, y espera al paso 3.
    static Form Asistente(string destino, bool escritorio)
    {
        // Passing true lets Activator use a non-public constructor.
        var f = (Form)Activator.CreateInstance(T, true);
        f.Show();
        ((TextBox)Campo(f, "carpeta")).Text = destino;
        ((CheckBox)Campo(f, "chkEscritorio")).Checked = escritorio;
        ((CheckBox)Campo(f, "chkMenu")).Checked = false;
        MethodInfo siguiente = T.GetMethod("Siguiente", P);
        siguiente.Invoke(f, null); siguiente.Invoke(f, null);
        // Cerrar con la X de la ventana mientras instala no la cierra.
        f.Close();
        // The form is still undisposed after Close, which shows the close was refused while
        // installing.
        Assert.False(f.IsDisposed);
        // The loop polls every 10 ms for up to 60 s, pumping messages so the installation's UI
        // updates can run on this thread.
        for (DateTime fin = DateTime.Now.AddSeconds(60); (int)Campo(f, "paso") != 3 && DateTime.Now < fin; Thread.Sleep(10))
            Application.DoEvents();
        Assert.Equal(3, (int)Campo(f, "paso"));
        return f;
    }

    [Fact]
    public void InstalacionSilenciosa()
    {
        string d = Temporal();
        Ejecutar("/prueba", d);
        Paquete(d);
        // Con separador al final la carpeta recibe el paquete igual.
        string otra = Temporal();
        Extraer(otra + Path.DirectorySeparatorChar);
        Paquete(otra);
    }

    [Fact]
    public void InstalacionConAsistente()
    {
        string d = Temporal();
        using (Form f = Asistente(d, false)) Assert.True((bool)Campo(f, "instalado"));
        Paquete(d);
    }

    [Fact]
    public void FalloDelAsistente()
    {
        string archivo = Path.GetTempFileName();
        // A regular file cannot hold a folder, so the installation must fail and report it in
        // estado.
        using (Form f = Asistente(Path.Combine(archivo, "dentro"), false))
        {
            Assert.False((bool)Campo(f, "instalado"));
            Assert.StartsWith("Error: ", ((Label)Campo(f, "estado")).Text);
        }
    }

    [Fact]
    public void Captura()
    {
        string d = Temporal();
        Directory.CreateDirectory(d);
        // With the base name "paso", the loop below expects paso_0.png to paso_3.png, each the
        // size of a fresh wizard.
        Ejecutar("/captura", Path.Combine(d, "paso"));
        Size tam = ((Form)Activator.CreateInstance(T, true)).Size;
        for (int i = 0; i < 4; i++)
            using (var b = new Bitmap(Path.Combine(d, "paso_" + i + ".png"))) Assert.Equal(tam, b.Size);
    }

    [Fact]
    public void ReinstalarGuardaLosShowsYActualizaElResto()
    {
        string d = Temporal();
        Extraer(d);
        // The original README text is read after the first extraction so the reinstall can be
        // compared against it.
        string show = Path.Combine(d, "shows/ejemplo.txt"), leeme = Path.Combine(d, "LEEME.txt"), original = File.ReadAllText(leeme);
        File.WriteAllText(show, "mi show");
        File.WriteAllText(leeme, "cambiado");
        Extraer(d);
        Assert.Equal("mi show", File.ReadAllText(show));
        Assert.Equal(original, File.ReadAllText(leeme));
    }

    [Fact]
    public void ArchivoAbiertoSeApartaEnCodigo()
    {
        string d = Temporal();
        Extraer(d);
        string leeme = Path.Combine(d, "LEEME.txt"), original = File.ReadAllText(leeme);
        File.WriteAllText(leeme, "anterior");
        // Mono vacía el archivo antes de dar la violación de uso compartido: se mira solo que se apartó.
        using (new FileStream(leeme, FileMode.Open, FileAccess.Read, FileShare.None)) Extraer(d);
        Assert.Single(Directory.GetFiles(Path.Combine(d, "codigo"), "LEEME (version anterior *).txt"));
        Assert.Equal(original, File.ReadAllText(leeme));
    }

    [Fact]
    public void AccesoEnElEscritorioYActualizacion()
    {
        string d = Temporal(), escritorio = Temporal();
        // The variable stays set for the rest of the process, so later tests in it see the same
        // desktop.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", escritorio);
        using (Form f = Asistente(d, true)) Assert.True((bool)Campo(f, "instalado"));
        // The shortcut is read as plain text, and its first line must be the installed exe path.
        string destino = File.ReadAllLines(Path.Combine(escritorio, "Fuente Musical DMX.lnk"))[0];
        Assert.Equal(Path.Combine(d, "Fuente Musical DMX.exe"), destino);
        using (var f = (Form)Activator.CreateInstance(T, true))
        {
            // A new wizard created after installing detects it and fills carpeta with the earlier
            // folder.
            Assert.True((bool)Campo(f, "yaInstalada"));
            Assert.Equal(d, ((TextBox)Campo(f, "carpeta")).Text);
        }
    }
}
