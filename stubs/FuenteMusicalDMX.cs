// Stand-in del programa instalado, que no es parte de este repositorio: solo abre una ventana con
// su nombre. La compilación lo mete en paquete.zip como "Fuente Musical DMX.exe".
using System.Windows.Forms;

static class Programa
{
    static void Main() { Application.Run(new Form { Text = "Fuente Musical DMX" }); }
}
