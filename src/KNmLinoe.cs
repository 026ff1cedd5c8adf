/*
 * Exposes a remote WCF service to COM callers: each public method casts its variant arguments to
 * the contract's types, forwards the call on the one channel held in com, and turns results and
 * failures into forms a COM client can read. Set_Appserver must run first to build the channel,
 * and ProgramLogin should run next, because the endpoint and the login input are kept in fields so
 * InicializaServer can rebuild the session later. On a broken connection some methods call
 * InicializaServer and repeat their request once, while others report an inactivity message in a
 * COMException. A FaultException from the server is always rethrown as a COMException carrying
 * only its message. Dispose closes or aborts the channel.
 */
using System;

using System.ServiceModel;
using System.ServiceModel.Description;
using System.Runtime.InteropServices;
using KactusDiscovery;


/*
 Namespace: KNmLinoeBD
 Clase: KNmLinoe
 Descripcion: Se construye un componente que sea invocado por Windows o Web.
*/

namespace KNmLinoeBD
{
    /// <summary>
    /// COM interface with a fixed GUID for the program operations. The AS_ methods are not declared
    /// here; the class exposes them through its other interface and through its AutoDual class
    /// interface.
    /// </summary>
    [Guid("89E473BF-5F3A-4C01-8A34-837DB971CBE2"), ComVisible(true)]
    public interface IKNmLinoe
    {
        void Set_Appserver(string pStServidor, string pStPuerto);
        /// <summary>
        /// InicializaServer treats a result of 1 as a failed login and throws the error text. The
        /// communication and timeout paths in the class return 0 and put the exception message in
        /// p_txtError.
        /// </summary>
        Int32 ProgramLogin(object p_data_in, out object p_data_out, out String p_txtError);
        Int32 Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT);
        Int32 GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        Int32 EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError);
    }

    /// <summary>
    /// The ProgId lets COM clients create this class by name, and AutoDual exposes all of its
    /// public methods through a dual class interface.
    /// </summary>
    [Guid("4BB79D96-C899-438D-A979-F6295999DFC0"), ProgId("KNmLinoeBD.KNmLinoe"), ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    public class KNmLinoe : IKNmLinoe, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The channel every remote call goes through. It stays null until Set_Appserver runs, and
        /// each Set_Appserver call replaces it. It is cast to IChannel to Abort or Close it.
        /// </summary>
        private ServiceReference.IKNmLinoeWCF com;
       
        /// <summary>
        /// Inactivity text appended to the exception type name when a timeout or communication
        /// failure is reported instead of retried. Some methods put two spaces before it and others
        /// put none.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// The last ProgramLogin input, replayed by InicializaServer. The next two fields only
        /// receive the outputs of that replay.
        /// </summary>
        private object g_data_in = null;
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Endpoint saved by Set_Appserver so InicializaServer can rebuild the channel without the
        /// caller.
        /// </summary>
        private string g_servidor = null;
        private string g_puerto = null;

        /// <summary>
        /// Empty parameterless constructor, which COM needs in order to create the object. No
        /// channel exists until Set_Appserver is called.
        /// </summary>
        public KNmLinoe()
        {
        }


        /// <summary>
        /// Called only from catch blocks. The caller then repeats its request once on the new
        /// channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            // Reconnect path: rebuilds the channel from the saved endpoint values, then replays
            // the last ProgramLogin input. Set_Appserver and ProgramLogin must have run once
            // before, or g_servidor, g_puerto and g_data_in are still null.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                // A replayed login that returns 1 stops the caller's retry with a COMException
                // carrying the server's error text. A result of 0 from ProgramLogin's own failure
                // paths does not throw, so the retry goes ahead.
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }


        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;

            // The old channel is aborted before it is replaced. The endpoint values are saved
            // first so InicializaServer can rebuild this same channel later.
            if (com != null)
            {
                ((System.ServiceModel.Channels.IChannel)com).Abort();
            }
            // Only the wrapper's Channel is kept. The wrapper object itself is dropped.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmLinoeWCF>(pStServidor, pStPuerto).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Forwards a batch of updates. A null result becomes DBNull.Value, so the COM caller gets
        /// a Null variant instead of an empty reference.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return result;
                }
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // FaultException derives from CommunicationException, so listing this clause first
                // keeps server faults from being treated as a broken connection and retried.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Rebuilds the channel and repeats the update once. C# does not pass an exception
                // thrown inside a catch block to the sibling clauses, so a failure of
                // InicializaServer or of this second call leaves the method as a plain .NET
                // exception.
                InicializaServer();
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return result;
                }
            }
            catch (System.TimeoutException ex)
            {
                // After a timeout the server may already have applied Delta, so it is not sent
                // again: the channel is rebuilt and the inactivity message is reported.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other exception is reported as its full type name joined directly to its
                // message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Reads records after normalizing the inputs, because the contract takes a non-null
        /// command and an object[] of parameters.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {

            // A null command is sent as an empty string.
            if (CommandText == null) CommandText = "";
            // A DBNull parameter becomes an empty string, and the next step wraps it. For example,
            // DBNull becomes {""} and the integer 5 becomes {5}.
            if (Params is System.DBNull)
                Params = "";
            object[] Param;
            // An array passes through unchanged. Any other value is wrapped in a one-element
            // array.
            if (Params is object[] && !(Params is System.DBNull))
            {
                Param = (object[])Params;
            }
            else
            {
                Param = new object[1];
                Param[0] = Params;
            }

            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Param, ref OwnerData);
                // The array the service hands back by ref in Param is not copied to the caller.
                // Params always returns as an empty string.
                Params = "";
                return result;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Param, ref OwnerData);
                Params = "";
                return result;
            }
            catch (System.TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here also rebuilds the channel and repeats the
                // read once.
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Param, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
            

        }

        /// <summary>
        /// Forwards a data request, sending DBNull as the one-element array {""}.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Param;
            // This cast runs before the try. A Data value that is neither DBNull nor an array
            // raises InvalidCastException directly, not as a COMException.
            if (!(Data is System.DBNull))
                Param = (object[])Data;
            else
            {
                Param = new object[1];
                Param[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, Param);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // A broken connection rebuilds the channel and repeats the request once.
                // Exceptions from that retry are not wrapped.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, Param);
            }
            catch (System.TimeoutException ex)
            {
                // A timeout does not rebuild the channel here. It only reports the inactivity
                // message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Asks the service for its provider names. It retries once on a communication failure and
        /// reports a timeout as inactivity.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a parameter request with the same retry-on-communication and timeout handling
        /// as AS_GetProviderNames. OwnerData is passed by ref, so the service's value reaches the
        /// caller.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a row request. Row is passed as given, without the DBNull or array
        /// normalization other methods apply.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Runs a command on the service without any retry. A communication failure is reported
        /// with only its own message, and a timeout with the inactivity message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }



        #region Seccion de Programa

        /// <summary>
        /// Sends the login data and keeps it for replay. It returns the service's result, or 0 with
        /// the error text when the connection fails.
        /// </summary>
        public Int32 ProgramLogin(object p_data_in, out object p_data_out , out String p_txtError)
        {
            try
            {
                // Saved before the cast and the call, so a later replay uses this input even if
                // this call fails.
                g_data_in = p_data_in;   
                // A non-array input throws InvalidCastException here, which the last clause
                // reports as a COMException with only its message.
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;

                int result = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return result;
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Connection failures return 0 and put the integer 0 in p_data_out, not an array.
                // Because these paths never call InicializaServer, a replay started by
                // InicializaServer cannot call back into it.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (System.TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {                
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }            

        }

        /// <summary>
        /// Runs a request through EjecutarSQL. Both communication failures and timeouts rebuild the
        /// channel and repeat the call once.
        /// </summary>
        public Int32 EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError)
        {
            try
            {
                object[] pArrDatos = (object[])pDataIN;
                object[] pArrSalida;
                int result = com.EjecutarSQL(pArrDatos, out pArrSalida, out pStError);
                pDataOUT = pArrSalida;
                return result;
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                // The input is cast again because the try block's local variables are out of scope
                // in this clause.
                object[] pArrDatos = (object[])pDataIN;
                object[] pArrSalida;
                int result = com.EjecutarSQL(pArrDatos, out pArrSalida, out pStError);
                pDataOUT = pArrSalida;
                return result;
            }
            catch (System.TimeoutException)
            {
                InicializaServer();
                object[] pArrDatos = (object[])pDataIN;
                object[] pArrSalida;
                int result = com.EjecutarSQL(pArrDatos, out pArrSalida, out pStError);
                pDataOUT = pArrSalida;
                return result;
            }
            catch (Exception ex)
            {
                // Other exceptions are reported as the type name, two spaces, then the message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Generic call that sends DBNull as {""}. It never retries, and a communication failure is
        /// reported with the inactivity message like a timeout.
        /// </summary>
        public Int32 Generic(object pDataIN, out object pDataOUT)
        {
            object[] pArrDatos;

            if (pDataIN is System.DBNull)
            {
                pArrDatos = new object[1];
                pArrDatos[0]="";
            }
            else
                pArrDatos = (object[])pDataIN;

            try
            {
                object[] pArrDatosSalida;

                Int32 result = com.Generic(pArrDatos, out pArrDatosSalida);
                pDataOUT = pArrDatosSalida;
                return result;
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {                
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's DateTime as received. There is no retry, and connection failures
        /// become COMExceptions with the inactivity message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {                
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }


        /// <summary>
        /// Sends a program code to the service's ActualizarSalidas operation. There is no retry,
        /// and errors are mapped as in BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(String pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the program array and the three strings, and returns the service's output array
        /// through pDataOUT. pDataOUT is assigned only on success, since every failure throws.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array input comes back as a COMException
                // with the type name and message.
                object[] pDataIN = (object[])pArrPrograma;
                object[] pArrDatosSalida;
                com.BuscarPathProgramaArreglo(pDataIN, pStParams, pStTipUsua, pStCodUsua, out pArrDatosSalida);
                pDataOUT = pArrDatosSalida;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards an array to GenerarRMT and returns the service's integer result unchanged.
        /// There is no retry.
        /// </summary>
        public Int32 GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pArrDatos= (object[])pDataIN;

                return com.GenerarRMT(pArrDatos);
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards an array to AsignaEmpresa. There is no retry, and failures are mapped like the
        /// other methods in this region.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pArrDatos = (object[])pDataIN;

                com.AsignaEmpresa(pArrDatos);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion


        /// <summary>
        /// Ends the channel if one exists. The channel is aborted when it has faulted, because
        /// Close on a faulted WCF channel throws, and closed normally otherwise.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.Channels.IChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.Channels.IChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.Channels.IChannel)com).Close();
                }
                
            }
        }
    }
}
