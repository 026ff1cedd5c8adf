/*
 * Runs one test per KNmLinoe job against the shared ServidorKNmLinoe on Servidor.Puerto, signing
 * in as ADMIN through Servidor.Conectar. Each test creates tables with names of its own, because
 * the database is shared by every test in the process and is never reset. Results are read back
 * through Servidor.Sql, that is, through EjecutarSQL. SQLite integers arrive as long, so expected
 * numbers carry the L suffix.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KNmLinoeWCF;
using Xunit;

namespace KNmLinoeBD.Tests
{
    /// <summary>
    /// One short test for each job of KNmLinoe against the stand-in server.
    /// </summary>
    public class TrabajosTests
    {
        private static DataTable Tabla(object pStXml)
        {
            DataTable tabla = new DataTable();
            // The server writes tables with XmlWriteMode.WriteSchema, so ReadXml rebuilds the
            // columns without a schema given here.
            tabla.ReadXml(new StringReader((string)pStXml));
            return tabla;
        }

        [Fact]
        public void ProgramLogin_SignsInTheSeededUserAndRefusesAWrongPassword()
        {
            using (KNmLinoe linoe = new KNmLinoe())
            {
                linoe.Set_Appserver("127.0.0.1", Servidor.Puerto);
                object pDataOUT;
                string pStError;
                Assert.Equal(1, linoe.ProgramLogin(new object[] { "ADMIN", "mala" }, out pDataOUT, out pStError));
                Assert.Equal("Usuario o clave no valida", pStError);
                Assert.Equal(0, linoe.ProgramLogin(new object[] { "ADMIN", "admin" }, out pDataOUT, out pStError));
                // The test expects the user's code followed by the company that USUARIOS holds for
                // it.
                Assert.Equal(new object[] { "ADMIN", "001" }, (object[])pDataOUT);
            }
        }

        [Fact]
        public void EjecutarSQL_RunsParameterizedStatementsAndReportsSqlErrors()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Servidor.Sql(linoe, "CREATE TABLE T_SQL (ID INTEGER, NOMBRE TEXT)");
                Servidor.Sql(linoe, "INSERT INTO T_SQL VALUES (@p1, @p2)", 7, "siete");
                // Parameters bind positionally as @p1, @p2 and so on. SQLite hands the INTEGER
                // column back as long, so the expected value is 7L, not 7.
                Assert.Equal(new object[] { 7L, "siete" }, Servidor.Sql(linoe, "SELECT ID, NOMBRE FROM T_SQL WHERE ID = @p1", 7));

                object pDataOUT;
                string pStError;
                // On an SQL error the server returns -1, sends back an empty output array and puts
                // the SQLite message in pStError.
                Assert.Equal(-1, linoe.EjecutarSQL(new object[] { "SELECT * FROM T_NO_EXISTE" }, out pDataOUT, out pStError));
                Assert.Contains("T_NO_EXISTE", pStError);
            }
        }

        [Fact]
        public void AS_ReadsRecordsAndMetadataOfAProvider()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Servidor.Sql(linoe, "CREATE TABLE T_REC (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
                Servidor.Sql(linoe, "INSERT INTO T_REC VALUES (1, 'uno'), (2, 'dos'), (3, 'tres')");

                int RecsOut;
                object Params = DBNull.Value;
                object OwnerData = null;
                // With Count 2, the server removes the row at index 2 while more than 2 remain.
                // That takes three rows down to two, and RecsOut reports 2.
                DataTable tabla = Tabla(linoe.AS_GetRecords("T_REC", 2, out RecsOut, 0, null, ref Params, ref OwnerData));
                Assert.Equal(2, RecsOut);
                Assert.Equal(2, tabla.Rows.Count);
                Assert.Equal("", Params);

                Assert.Contains("T_REC", ((string)linoe.AS_GetProviderNames()).Split(','));
                // AS_GetParams returns the provider's column names joined by commas.
                Assert.Equal("ID,NOMBRE", linoe.AS_GetParams("T_REC", ref OwnerData));
                // The server matches Row against the table's first column, so ID = 3 selects the
                // row holding 'tres'.
                tabla = Tabla(linoe.AS_RowRequest("T_REC", 3, 0, ref OwnerData));
                Assert.Equal("tres", tabla.Rows[0]["NOMBRE"]);
            }
        }

        [Fact]
        public void AS_ApplyUpdates_WritesTheRowsAndCountsTheFailures()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Servidor.Sql(linoe, "CREATE TABLE T_ORIGEN (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
                Servidor.Sql(linoe, "CREATE TABLE T_DESTINO (ID INTEGER PRIMARY KEY, NOMBRE TEXT)");
                Servidor.Sql(linoe, "INSERT INTO T_ORIGEN VALUES (1, 'uno'), (2, 'dos')");
                int ErrorCount;
                object OwnerData = null;
                object Delta = Servidor.Registros(linoe, "T_ORIGEN");

                // The server returns null when no row fails, and the client is expected to see
                // DBNull.Value.
                Assert.Equal(DBNull.Value, linoe.AS_ApplyUpdates("T_DESTINO", Delta, -1, out ErrorCount, ref OwnerData));
                Assert.Equal(0, ErrorCount);
                Assert.Equal(new object[] { 1L, "uno", 2L, "dos" }, Servidor.Sql(linoe, "SELECT * FROM T_DESTINO ORDER BY ID"));

                // The same two rows break T_DESTINO's primary key. With MaxErrors 0, the first
                // failure makes ErrorCount 1, which is greater than 0, so the loop stops before
                // the second row and the count stays at 1.
                object result = linoe.AS_ApplyUpdates("T_DESTINO", Delta, 0, out ErrorCount, ref OwnerData);
                Assert.Equal(1, ErrorCount);
                Assert.Contains("constraint", (string)result);

                // The server is held busy past the call's timeout, then applies the delta: it must
                // not be sent a second time.
                Servidor.Sql(linoe, "CREATE TABLE T_LENTO (ID INTEGER, NOMBRE TEXT)");
                ((IContextChannel)typeof(KNmLinoe).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(linoe)).OperationTimeout = TimeSpan.FromSeconds(1);
                // Every server call to Ejecutar takes this static lock. Holding it for 3 seconds
                // stalls the AS_ApplyUpdates request beyond the 1-second operation timeout set
                // just above.
                object bloqueo = typeof(ServidorKNmLinoe).GetField("g_bloqueo", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                ManualResetEvent ocupado = new ManualResetEvent(false);
                new Thread(() => { lock (bloqueo) { ocupado.Set(); Thread.Sleep(3000); } }).Start();
                ocupado.WaitOne();
                Assert.StartsWith("System.TimeoutException", Assert.Throws<COMException>(() => linoe.AS_ApplyUpdates("T_LENTO", Delta, -1, out ErrorCount, ref OwnerData)).Message);
                // This waits for the lock to be released, so the server can finish applying the
                // delta.
                Thread.Sleep(1000);
                // T_LENTO has no key, so rows sent twice would be inserted twice. The count would
                // then be 4; a count of 2 means the delta was applied exactly once.
                Assert.Equal(new object[] { 2L }, Servidor.Sql(linoe, "SELECT COUNT(*) FROM T_LENTO"));
            }
        }

        [Fact]
        public void AS_ExecuteAndDataRequest_ReachTheProvider()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Servidor.Sql(linoe, "CREATE TABLE T_EJECUTA (ID INTEGER, NOMBRE TEXT)");
                Servidor.Sql(linoe, "INSERT INTO T_EJECUTA VALUES (1, 'viejo')");
                object Params = "nuevo";
                object OwnerData = null;
                // The server binds a Params value other than null or DBNull as @p1.
                linoe.AS_Execute("T_EJECUTA", "UPDATE T_EJECUTA SET NOMBRE = @p1", ref Params, ref OwnerData);
                Assert.Equal(new object[] { "nuevo" }, Servidor.Sql(linoe, "SELECT NOMBRE FROM T_EJECUTA"));

                // The server's reply is the provider name, a colon and the Data items joined by
                // commas. Here nothing follows the colon.
                Assert.Equal("T_EJECUTA:", linoe.AS_DataRequest("T_EJECUTA", DBNull.Value));
            }
        }

        [Fact]
        public void BuscarFechaServidor_IsCloseToTheLocalClock()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Assert.InRange(linoe.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void Generic_ReturnsTheCompanyThatAsignaEmpresaSet()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                linoe.AsignaEmpresa(new object[] { "777" });
                object pDataOUT;
                // Generic returns the number of inputs, 2. Its output puts the user, then the
                // company set by AsignaEmpresa, before the inputs.
                Assert.Equal(2, linoe.Generic(new object[] { "x", 5 }, out pDataOUT));
                Assert.Equal(new object[] { "ADMIN", "777", "x", 5 }, (object[])pDataOUT);
            }
        }

        [Fact]
        public void BuscarPathProgramaArregloAndActualizarSalidas_UseThePrograms()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                Servidor.Sql(linoe, "INSERT INTO PROGRAMAS VALUES ('PRUEBA', '/prueba/Prueba.exe', 0)");
                object pDataOUT;
                linoe.BuscarPathProgramaArreglo(new object[] { "PRUEBA", "NO_EXISTE" }, "-a", "U", "ADMIN", out pDataOUT);
                // " -a" is appended to a known program's path, and an unknown code yields an empty
                // string.
                Assert.Equal(new object[] { "/prueba/Prueba.exe -a", "" }, (object[])pDataOUT);

                linoe.ActualizarSalidas("PRUEBA");
                // ActualizarSalidas raises SALIDAS from 0 to 1; it would fault if no program
                // matched.
                Assert.Equal(new object[] { 1L }, Servidor.Sql(linoe, "SELECT SALIDAS FROM PROGRAMAS WHERE COD_PROG = 'PRUEBA'"));
            }
        }

        [Fact]
        public void GenerarRMT_StoresTheInputUnderTheReturnedId()
        {
            using (KNmLinoe linoe = Servidor.Conectar())
            {
                int id = linoe.GenerarRMT(new object[] { "rmt", 42 });
                // The returned id is last_insert_rowid, and DATOS holds the inputs joined by
                // commas, giving "rmt,42".
                Assert.Equal(new object[] { "ADMIN", "rmt,42" }, Servidor.Sql(linoe, "SELECT COD_USUA, DATOS FROM RMT WHERE ID = @p1", id));
            }
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            KNmLinoe linoe = Servidor.Conectar();
            linoe.Dispose();
            // BuscarFechaServidor needs no sign-in on the server. A failure here therefore comes
            // from the channel closed by Dispose.
            Assert.Throws<COMException>(() => linoe.BuscarFechaServidor());
        }
    }
}
