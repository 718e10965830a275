using System;
using AxComFileManager;

namespace AttachAndList
{
    /// <summary>
    /// Does what a COM caller does: attaches files to a case, then lists that case.
    /// Arguments: server address, case type, case id, session security token, files.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            FileManagerInterface manager = new FileManagerClass();
            manager.ServerAddress = args[0];
            for (int i = 4; i < args.Length; i++)
            {
                manager.AttachFile(args[i], args[2], args[1], args[3]);
            }
            Console.WriteLine(manager.ListFiles(args[2], args[1]));
        }
    }
}
