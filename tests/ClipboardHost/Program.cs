using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// ClipboardHost ANSWER_FILE: runs TraceNG.exe of this folder in an application domain of its own, with the program's
// config, as its own process would run it. Under Mono an X clipboard set by a console program can be read back only
// there, so inside that domain it writes the clipboard's text to ANSWER_FILE each time ANSWER_FILE.request appears,
// then removes the request.
public static class ClipboardHost
{
    [STAThread]
    public static int Main(string[] args)
    {
        var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TraceNG.exe");
        var domain = AppDomain.CreateDomain("TraceNG", null,
            new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = program + ".config" });
        domain.SetData("answer", args[0]);
        domain.DoCallBack(AnswerRequests);
        return domain.ExecuteAssembly(program);
    }

    private static void AnswerRequests()
    {
        var answer = (string)AppDomain.CurrentDomain.GetData("answer");
        var thread = new Thread(() =>
        {
            while (true)
            {
                if (File.Exists(answer + ".request"))
                {
                    File.WriteAllText(answer, Clipboard.GetText());
                    File.Delete(answer + ".request");
                }

                Thread.Sleep(100);
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }
}
