// Stand-in for the application server, which is another program and can't be had here. It
// implements ServiceReference.IKNmLinoeWCF on net.tcp://127.0.0.1:<puerto>/IKNmLinoeWCF over one
// SQLite database in memory, made from datos.sql, so that KNmLinoe's jobs run end to end.

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Mono.Data.Sqlite;
using KNmLinoeBD.ServiceReference;

namespace KNmLinoeWCF
{
    /// <summary>
    /// One instance per session. ProgramLogin signs the session in; every other operation but
    /// BuscarFechaServidor needs that. Providers are the database's tables. Mono's WCF sends the
    /// text of a thrown FaultException only with IncludeExceptionDetailInFaults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorKNmLinoe : IKNmLinoeWCF
    {
        private static readonly object g_bloqueo = new object();
        private static SqliteConnection g_conexion = null;

        private string g_usuario = null;
        private string g_empresa = null;

        /// <summary>
        /// Starts the server on the port in args[0] and serves until the process is killed.
        /// </summary>
        public static void Main(string[] args)
        {
            ServiceHost host = Iniciar(args[0]);
            Console.WriteLine("KNmLinoeWCF escucha en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens a ServiceHost on net.tcp://127.0.0.1:pStPuerto/IKNmLinoeWCF. The database is made
        /// at the first start and kept for the whole process.
        /// </summary>
        public static ServiceHost Iniciar(string pStPuerto)
        {
            lock (g_bloqueo)
            {
                if (g_conexion == null)
                {
                    g_conexion = new SqliteConnection("Data Source=:memory:");
                    g_conexion.Open();
                    string pStRuta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datos.sql");
                    Ejecutar(File.ReadAllText(pStRuta), new object[0], cmd => cmd.ExecuteNonQuery());
                }
            }
            ServiceHost host = new ServiceHost(typeof(ServidorKNmLinoe));
            host.AddServiceEndpoint(typeof(IKNmLinoeWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://127.0.0.1:" + pStPuerto + "/IKNmLinoeWCF");
            host.Open();
            SinListaDeCanales(host);
            return host;
        }

        /// <summary>
        /// Mono's net.tcp listener walks the list of channels it accepted, without a lock, for
        /// each new connection; a session that closes during that walk makes it drop the new
        /// connection, whose client then waits for ever. The listener gets a list that keeps none.
        /// </summary>
        private static void SinListaDeCanales(ServiceHost host)
        {
            object escucha = host.ChannelDispatchers[0].Listener;
            FieldInfo interna = escucha.GetType().GetField("inner_listener", BindingFlags.NonPublic | BindingFlags.Instance);
            if (interna != null)
            {
                escucha = interna.GetValue(escucha);
            }
            FieldInfo canales = escucha.GetType().GetField("accepted_channels", BindingFlags.NonPublic | BindingFlags.Instance);
            if (canales != null)
            {
                canales.SetValue(escucha, Activator.CreateInstance(typeof(ListaVacia<>).MakeGenericType(canales.FieldType.GetGenericArguments())));
            }
        }

        /// <summary>
        /// A synchronized list that keeps nothing that is added to it.
        /// </summary>
        private class ListaVacia<T> : SynchronizedCollection<T>
        {
            protected override void InsertItem(int index, T item)
            {
            }
        }

        /// <summary>
        /// Runs pFuncion on a command for pStSQL with pArrValores bound as @p1, @p2 .., one call
        /// at a time. An SQLite error becomes a FaultException with its message.
        /// </summary>
        private static T Ejecutar<T>(string pStSQL, object[] pArrValores, Func<SqliteCommand, T> pFuncion)
        {
            lock (g_bloqueo)
            {
                using (SqliteCommand cmd = new SqliteCommand(pStSQL, g_conexion))
                {
                    for (int i = 0; i < pArrValores.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + (i + 1), pArrValores[i]);
                    }
                    try
                    {
                        return pFuncion(cmd);
                    }
                    catch (SqliteException ex)
                    {
                        throw new FaultException(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs pStSQL and loads its rows into a table named pStTabla.
        /// </summary>
        private static DataTable Leer(string pStTabla, string pStSQL, params object[] pArrValores)
        {
            return Ejecutar(pStSQL, pArrValores, cmd =>
            {
                DataTable tabla = new DataTable(pStTabla);
                using (IDataReader lector = cmd.ExecuteReader())
                {
                    tabla.Load(lector);
                }
                return tabla;
            });
        }

        /// <summary>
        /// The table as the XML that DataTable.WriteXml writes with its schema.
        /// </summary>
        private static string Xml(DataTable tabla)
        {
            StringWriter escritor = new StringWriter();
            tabla.WriteXml(escritor, XmlWriteMode.WriteSchema);
            return escritor.ToString();
        }

        /// <summary>
        /// The provider's table name, checked against the database's own tables; an unknown one
        /// is a FaultException. The result is quoted, ready to enter a statement.
        /// </summary>
        private static string Proveedor(string ProviderName)
        {
            object nombre = Ejecutar("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p1",
                new object[] { ProviderName }, cmd => cmd.ExecuteScalar());
            if (nombre == null)
            {
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            }
            return "\"" + nombre + "\"";
        }

        /// <summary>
        /// The columns of pStTabla, a name that Proveedor has checked, read from the database.
        /// </summary>
        private static DataColumnCollection Columnas(string pStTabla)
        {
            return Leer(pStTabla, "SELECT * FROM " + pStTabla + " LIMIT 0").Columns;
        }

        private void VerificarIngreso()
        {
            if (g_usuario == null)
            {
                throw new FaultException("La sesion no ha ingresado");
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            VerificarIngreso();
            string pStTabla = Proveedor(ProviderName);
            DataTable delta = new DataTable();
            delta.ReadXml(new StringReader((string)Delta));

            // Only the table's own columns that the delta holds enter the statement.
            List<string> nombres = new List<string>();
            foreach (DataColumn columna in Columnas(pStTabla))
            {
                if (delta.Columns.Contains(columna.ColumnName))
                {
                    nombres.Add(columna.ColumnName);
                }
            }
            string pStSQL = "INSERT INTO " + pStTabla + " (\"" + string.Join("\", \"", nombres) + "\") VALUES ("
                + string.Join(", ", nombres.Select((nombre, i) => "@p" + (i + 1))) + ")";

            ErrorCount = 0;
            List<string> errores = new List<string>();
            foreach (DataRow fila in delta.Rows)
            {
                try
                {
                    Ejecutar(pStSQL, nombres.Select(nombre => fila[nombre]).ToArray(), cmd => cmd.ExecuteNonQuery());
                }
                catch (FaultException ex)
                {
                    ErrorCount++;
                    errores.Add(ex.Message);
                    if (MaxErrors >= 0 && ErrorCount > MaxErrors)
                    {
                        break;
                    }
                }
            }
            if (ErrorCount == 0)
            {
                return null;
            }
            return string.Join("\n", errores);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            VerificarIngreso();
            string pStTabla = Proveedor(ProviderName);
            DataTable tabla = CommandText != ""
                ? Leer(ProviderName, CommandText, Params)
                : Leer(ProviderName, "SELECT * FROM " + pStTabla);
            while (Count >= 0 && tabla.Rows.Count > Count)
            {
                tabla.Rows.RemoveAt(Count);
            }
            RecsOut = tabla.Rows.Count;
            return Xml(tabla);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            VerificarIngreso();
            return ProviderName + ":" + string.Join(",", Data);
        }

        public object AS_GetProviderNames()
        {
            VerificarIngreso();
            DataTable tablas = Leer("TABLAS", "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name");
            List<string> nombres = new List<string>();
            foreach (DataRow fila in tablas.Rows)
            {
                nombres.Add((string)fila[0]);
            }
            return string.Join(",", nombres);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            VerificarIngreso();
            List<string> nombres = new List<string>();
            foreach (DataColumn columna in Columnas(Proveedor(ProviderName)))
            {
                nombres.Add(columna.ColumnName);
            }
            return string.Join(",", nombres);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            VerificarIngreso();
            string pStTabla = Proveedor(ProviderName);
            string pStColumna = Columnas(pStTabla)[0].ColumnName;
            return Xml(Leer(ProviderName, "SELECT * FROM " + pStTabla + " WHERE \"" + pStColumna + "\" = @p1", Row));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            VerificarIngreso();
            object[] pArrValores = Params == null || Params is DBNull ? new object[0] : new object[] { Params };
            Ejecutar(CommandText, pArrValores, cmd => cmd.ExecuteNonQuery());
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            object empresa = Ejecutar("SELECT COD_EMPR FROM USUARIOS WHERE COD_USUA = @p1 AND CLA_USUA = @p2",
                new object[] { pDataIN[0], pDataIN[1] }, cmd => cmd.ExecuteScalar());
            if (empresa == null)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no valida";
                return 1;
            }
            g_usuario = (string)pDataIN[0];
            g_empresa = (string)empresa;
            pDataOUT = new object[] { g_usuario, g_empresa };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            VerificarIngreso();
            List<object> salida = new List<object> { g_usuario, g_empresa };
            salida.AddRange(pDataIN);
            pDataOUT = salida.ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            VerificarIngreso();
            if (Ejecutar("UPDATE PROGRAMAS SET SALIDAS = SALIDAS + 1 WHERE COD_PROG = @p1",
                new object[] { pStCodProg }, cmd => cmd.ExecuteNonQuery()) == 0)
            {
                throw new FaultException("Programa desconocido: " + pStCodProg);
            }
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            VerificarIngreso();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                object ruta = Ejecutar("SELECT RUTA FROM PROGRAMAS WHERE COD_PROG = @p1",
                    new object[] { pArrPrograma[i] }, cmd => cmd.ExecuteScalar());
                if (ruta == null)
                {
                    pDataOUT[i] = "";
                }
                else
                {
                    pDataOUT[i] = string.IsNullOrEmpty(pStParams) ? ruta : ruta + " " + pStParams;
                }
            }
        }

        public int GenerarRMT(object[] pDataIN)
        {
            VerificarIngreso();
            return Ejecutar("INSERT INTO RMT (COD_USUA, COD_EMPR, DATOS) VALUES (@p1, @p2, @p3); SELECT last_insert_rowid();",
                new object[] { g_usuario, g_empresa, string.Join(",", pDataIN) }, cmd => Convert.ToInt32(cmd.ExecuteScalar()));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            VerificarIngreso();
            g_empresa = (string)pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            VerificarIngreso();
            object[] pArrValores = new object[pDataIN.Length - 1];
            Array.Copy(pDataIN, 1, pArrValores, 0, pArrValores.Length);
            List<object> salida = new List<object>();
            try
            {
                int result = Ejecutar((string)pDataIN[0], pArrValores, cmd =>
                {
                    using (IDataReader lector = cmd.ExecuteReader())
                    {
                        if (lector.FieldCount == 0)
                        {
                            return lector.RecordsAffected;
                        }
                        int filas = 0;
                        while (lector.Read())
                        {
                            filas++;
                            for (int i = 0; i < lector.FieldCount; i++)
                            {
                                // DBNull can't travel in object[] under Mono; null can.
                                salida.Add(lector.IsDBNull(i) ? null : lector.GetValue(i));
                            }
                        }
                        return filas;
                    }
                });
                pDataOUT = salida.ToArray();
                pStError = "";
                return result;
            }
            catch (FaultException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return -1;
            }
        }
    }
}
