// Stand-in de WScript.Shell de Windows para Mono, que no tiene COM: CreateObject("WScript.Shell")
// da esta clase. Solo los accesos directos que usa el instalador, guardados como texto plano.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public AccesoDirecto CreateShortcut(string lnk) { return new AccesoDirecto(lnk); }
}

public class AccesoDirecto
{
    readonly string lnk;
    public string TargetPath, WorkingDirectory, IconLocation, Description;

    public AccesoDirecto(string lnk)
    {
        this.lnk = lnk;
        if (!File.Exists(lnk)) return;
        string[] l = File.ReadAllLines(lnk);
        TargetPath = l[0]; WorkingDirectory = l[1]; IconLocation = l[2]; Description = l[3];
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnk)));
        File.WriteAllLines(lnk, new[] { TargetPath, WorkingDirectory, IconLocation, Description });
    }
}
