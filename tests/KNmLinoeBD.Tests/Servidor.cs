using System;
using System.Net;
using System.Net.Sockets;
using KNmLinoeBD;
using KNmLinoeWCF;
using Xunit;

// Mono's WCF service keeps its sessions in a dictionary without a lock, so sessions that open at
// the same time on one host can lose a request. The tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmLinoeBD.Tests
{
    /// <summary>
    /// Starts the stand-in server once for the test process and signs KNmLinoe in as a COM
    /// client would.
    /// </summary>
    internal static class Servidor
    {
        private static readonly Lazy<string> g_puerto = new Lazy<string>(() =>
        {
            string pStPuerto = PuertoLibre();
            ServidorKNmLinoe.Iniciar(pStPuerto);
            return pStPuerto;
        });

        public static string Puerto
        {
            get { return g_puerto.Value; }
        }

        public static string PuertoLibre()
        {
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto.ToString();
        }

        public static KNmLinoe Conectar(string pStPuerto = null)
        {
            KNmLinoe linoe = new KNmLinoe();
            linoe.Set_Appserver("127.0.0.1", pStPuerto ?? Puerto);
            object pDataOUT;
            string pStError;
            Assert.Equal(0, linoe.ProgramLogin(new object[] { "ADMIN", "admin" }, out pDataOUT, out pStError));
            return linoe;
        }

        /// <summary>
        /// Runs pStSQL through EjecutarSQL and returns its output values.
        /// </summary>
        public static object[] Sql(KNmLinoe linoe, string pStSQL, params object[] pArrValores)
        {
            object[] pDataIN = new object[pArrValores.Length + 1];
            pDataIN[0] = pStSQL;
            pArrValores.CopyTo(pDataIN, 1);
            object pDataOUT;
            string pStError;
            Assert.True(linoe.EjecutarSQL(pDataIN, out pDataOUT, out pStError) >= 0, pStError);
            return (object[])pDataOUT;
        }

        /// <summary>
        /// All the provider's records through AS_GetRecords, called as COM clients call it.
        /// </summary>
        public static object Registros(KNmLinoe linoe, string ProviderName)
        {
            int RecsOut;
            object Params = DBNull.Value;
            object OwnerData = null;
            return linoe.AS_GetRecords(ProviderName, -1, out RecsOut, 0, null, ref Params, ref OwnerData);
        }
    }
}
