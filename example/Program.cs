using System;
using KNmLinoeBD;

namespace Ejemplo
{
    /// <summary>
    /// Does a COM client's part: signs in, reads the server date and runs one SQL statement.
    /// Usage: Ejemplo.exe servidor puerto usuario clave [sql]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            KNmLinoe pObjLinoe = new KNmLinoe();
            pObjLinoe.Set_Appserver(args[0], args[1]);

            object pDataOUT;
            string pStError;
            int result = pObjLinoe.ProgramLogin(new object[] { args[2], args[3] }, out pDataOUT, out pStError);
            Console.WriteLine("ProgramLogin: " + result + " " + pStError);

            if (result == 0 && string.IsNullOrEmpty(pStError))
            {
                Console.WriteLine("BuscarFechaServidor: " + pObjLinoe.BuscarFechaServidor());
                if (args.Length > 4)
                {
                    result = pObjLinoe.EjecutarSQL(new object[] { args[4] }, out pDataOUT, out pStError);
                    Console.WriteLine("EjecutarSQL: " + result + " " + pStError);
                    foreach (object pObjValor in (object[])pDataOUT)
                    {
                        Console.WriteLine(pObjValor);
                    }
                }
            }
            pObjLinoe.Dispose();
        }
    }
}
