/*
 * Chooses a mode from the command-line arguments: the self-test and search-block runs need no WPF
 * application, while preview, uninstall, install and the normal window run under one, with any
 * error shown in a message box.
 */
using System.IO;
using System.Text.Json;
namespace Metis;
public static class Program
{
    [STAThread]public static int Main(string[] args)
    {
        if(args.Length>0&&args[0]=="--self-test")return SelfTest.Run(args.Skip(1).ToArray()).GetAwaiter().GetResult();
        if(args.Length==3&&args[0]=="--search-block")
        {
            // Each non-blank input line is a JSON object with requete and question, and one line
            // holding the resulting block is written per input, in the same order.
            var blocks=File.ReadAllLines(args[1]).Where(l=>l.Trim().Length>0).Select(l=>JsonDocument.Parse(l).RootElement).Select(e=>JsonSerializer.Serialize(new{block=Recherche.Block(Recherche.Search(e.GetProperty("requete").GetString()!,e.GetProperty("question").GetString()!,3,CancellationToken.None).GetAwaiter().GetResult(),520)})).ToArray();
            File.WriteAllLines(args[2],blocks);return 0;
        }
        var data=Array.IndexOf(args,"--data");
        if(data>=0&&data+1<args.Length)Store.Data=Path.GetFullPath(args[data+1]);
        var application=new System.Windows.Application();
        try
        {
            var preview=Array.IndexOf(args,"--render-preview");if(preview>=0&&preview+1<args.Length){var window=new MainWindow();window.RenderPreview(args[preview+1]);window.Close();return 0;}
            if(args.Contains("--uninstall"))return Installer.BeginUninstall(args);
            if(args.Contains("--uninstall-run"))return Installer.RunUninstall(application,args);
            // An executable whose file name contains setup installs even without a flag.
            if(args.Contains("--install")||args.Contains("--update")||Path.GetFileName(Environment.ProcessPath)!.Contains("setup",StringComparison.OrdinalIgnoreCase))return Installer.RunInstall(application,args);
            // The named mutex allows one running window per session, and a second launch only
            // shows a notice.
            using var mutex=new Mutex(true,@"Local\MetisDesktop",out bool owns);
            if(!owns){System.Windows.MessageBox.Show("Métis est déjà ouvert.","Métis");return 0;}
            application.Run(new MainWindow());return 0;
        }
        catch(Exception ex){System.Windows.MessageBox.Show(ex.Message,"Métis");return 1;}
    }
}
