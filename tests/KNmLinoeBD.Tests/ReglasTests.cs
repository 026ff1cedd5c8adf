/*
 * Checks how KNmLinoe reports server faults and how it behaves when the server behind its channel
 * is restarted. The first test expects a FaultException's text to reach the caller as a
 * COMException message. The second and third restart a host with Reiniciar on a port from
 * Servidor.PuertoLibre, so they never disturb the shared host on Servidor.Puerto. Data survives
 * these restarts because ServidorKNmLinoe.Iniciar creates its database only once per process.
 */
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmLinoeWCF;
using Xunit;

namespace KNmLinoeBD.Tests
{
    /// <summary>
    /// KNmLinoe's error and reconnect rules. A test that restarts the server uses a port of its own.
    /// </summary>
    public class ReglasTests
    {
        /// <summary>
        /// The text each test expects at the end of the COMException message from calls that fail,
        /// instead of being retried, after the connection is lost.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        private static ServiceHost Reiniciar(ServiceHost host, string pStPuerto)
        {
            // Abort drops every session of the old host at once, so clients still hold channels to
            // sessions that no longer exist.
            host.Abort();
            return ServidorKNmLinoe.Iniciar(pStPuerto);
        }

        [Fact]
        public void ServerFaults_ReachTheCallerAsComExceptionWithTheirText()
        {
            using (KNmLinoe linoe = new KNmLinoe())
            {
                linoe.Set_Appserver("127.0.0.1", Servidor.Puerto);
                // This client never signed in, so VerificarIngreso's fault text must arrive
                // unchanged.
                Assert.Equal("La sesion no ha ingresado", Assert.Throws<COMException>(() => linoe.AS_GetProviderNames()).Message);
            }
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Assert.Equal("Proveedor desconocido: T_NINGUNA", Assert.Throws<COMException>(() => Servidor.Registros(linoe, "T_NINGUNA")).Message);
                object Params = null;
                object OwnerData = null;
                // Only Contains is checked, because the rest of the message is SQLite's own
                // wording, passed on by Ejecutar.
                Assert.Contains("T_NINGUNA", Assert.Throws<COMException>(() => linoe.AS_Execute("USUARIOS", "DELETE FROM T_NINGUNA", ref Params, ref OwnerData)).Message);
            }
        }

        /// <summary>
        /// Under Mono only the first call on a channel whose server went away raises
        /// TimeoutException (later ones raise IOException), so each rule is checked on a first call.
        /// </summary>
        [Fact]
        public void LostConnection_RetriesOnlyWhereKNmLinoeReconnects()
        {
            string pStPuerto = Servidor.PuertoLibre();
            ServiceHost host = ServidorKNmLinoe.Iniciar(pStPuerto);
            KNmLinoe linoe = Servidor.Conectar(pStPuerto);
            // There is one client per rule, each signed in before the restart.
            KNmLinoe generic = Servidor.Conectar(pStPuerto);
            KNmLinoe fecha = Servidor.Conectar(pStPuerto);
            KNmLinoe execute = Servidor.Conectar(pStPuerto);
            host = Reiniciar(host, pStPuerto);

            // EjecutarSQL is expected to succeed after the restart, which shows that KNmLinoe
            // reconnects for this call.
            Assert.Equal(new object[] { "ADMIN" }, Servidor.Sql(linoe, "SELECT COD_USUA FROM USUARIOS WHERE COD_USUA = 'ADMIN'"));
            object pDataOUT;
            Assert.EndsWith(Inactividad, Assert.Throws<COMException>(() => generic.Generic(new object[] { "x" }, out pDataOUT)).Message);
            Assert.EndsWith(Inactividad, Assert.Throws<COMException>(() => fecha.BuscarFechaServidor()).Message);
            object Params = null;
            object OwnerData = null;
            // Only the exception type is checked here. WHERE 0 matches no row, so the statement
            // would change nothing even if it ran.
            Assert.Throws<COMException>(() => execute.AS_Execute("RMT", "DELETE FROM RMT WHERE 0", ref Params, ref OwnerData));

            host = Reiniciar(host, pStPuerto);
            // After a second restart, AS_GetRecords is expected to reconnect. ADMIN is still
            // present because the database outlived both hosts.
            Assert.Contains("ADMIN", (string)Servidor.Registros(linoe, "USUARIOS"));
            host.Abort();
        }

        [Fact]
        public void Reconnect_ReportsTheServerTextWhenTheSignInFails()
        {
            string pStPuerto = Servidor.PuertoLibre();
            ServiceHost host = ServidorKNmLinoe.Iniciar(pStPuerto);
            KNmLinoe linoe = Servidor.Conectar(pStPuerto);
            // This adds a separate user, so changing its password leaves ADMIN, which other tests
            // use, untouched.
            Servidor.Sql(linoe, "INSERT INTO USUARIOS VALUES ('RECONEXION', 'vieja', '002')");
            object pDataOUT;
            string pStError;
            Assert.Equal(0, linoe.ProgramLogin(new object[] { "RECONEXION", "vieja" }, out pDataOUT, out pStError));
            // The password changes after sign-in. A later sign-in with 'vieja' therefore finds no
            // matching row.
            Servidor.Sql(linoe, "UPDATE USUARIOS SET CLA_USUA = 'nueva' WHERE COD_USUA = 'RECONEXION'");
            host = Reiniciar(host, pStPuerto);

            // The expected text is exactly what ProgramLogin returns when the user and password
            // match no row.
            Assert.Equal("Usuario o clave no valida", Assert.Throws<COMException>(() => Servidor.Registros(linoe, "USUARIOS")).Message);
            host.Abort();
        }
    }
}
