using System;
using System.IO;

namespace PTExcelExport.Example
{
    // Does the host's part: hands a request file, or with --verify a workbook, to the library and prints what it returns.
    class Program
    {
        static int Main(string[] args)
        {
            IPTExcelData data = new PTData();

            int result = args[0] == "--verify" ? data.VerifyExcelFile(args[1]) : data.OpenSheetLoadData(File.ReadAllText(args[0]));

            Console.WriteLine(result);
            if (result != 0)
            {
                Console.WriteLine(data.GetLastXLErrorParam());
                Console.WriteLine(data.GetLastExceptionText());
            }

            return result == 0 ? 0 : 1;
        }
    }
}
