// Stand-in for Windows' sc.exe: `create NAME binPath= CMD start= auto`, `description NAME TEXT`
// and `delete NAME` on the folders that the System.ServiceProcess stand-in reads.
using System;
using System.IO;

static class Program
{
    const int ServiceExists = 1073, ServiceDoesNotExist = 1060;

    static int Main(string[] args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "sc-services", args[1]);
        switch (args[0])
        {
            case "create":
                if (Directory.Exists(folder))
                    return ServiceExists;
                Directory.CreateDirectory(folder);
                // Each key= argument is stored as a file named without the =; start= auto is only
                // stored and not acted on, unlike sc.exe.
                for (int i = 2; i + 1 < args.Length; i += 2)
                    File.WriteAllText(Path.Combine(folder, args[i].TrimEnd('=')), args[i + 1]);
                return 0;
            case "description":
                if (!Directory.Exists(folder))
                    return ServiceDoesNotExist;
                File.WriteAllText(Path.Combine(folder, "description"), args[2]);
                return 0;
            case "delete":
                if (!Directory.Exists(folder))
                    return ServiceDoesNotExist;
                Directory.Delete(folder, true);
                return 0;
        }
        Console.Error.WriteLine("sc: nieznane polecenie " + args[0]);
        return 1;
    }
}
