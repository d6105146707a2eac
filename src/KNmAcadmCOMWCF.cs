/*
 * Exposes a WCF service to COM clients: each COM-visible method adapts variant arguments to object
 * arrays where needed, forwards the call over the channel held in com, and turns most failures
 * into a COMException. Set_Appserver has to run first, because it builds that channel and stores
 * the server and service values. ProgramLogin saves its input in g_data_in. When a
 * CommunicationException occurs in AS_ApplyUpdates, AS_GetRecords, AS_DataRequest,
 * AS_GetProviderNames, AS_GetParams, AS_RowRequest or EjecutarSQL, InicializaServer rebuilds the
 * channel from the stored values and replays that login, and the call is then sent once more.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmAcadmBD.ServiceReference;

namespace KNmAcadmBD
{
    /// <summary>
    /// Contract that COM clients bind to; the fixed Guid identifies it in registration, so changing
    /// it, or the order or signatures of its members, breaks clients built against it.
    /// </summary>
    [Guid("DAC2A44F-7E4C-40FA-A242-5ADB72F94986"), ComVisible(true)]
    public interface IKNmAcadm
    {
        void Set_Appserver(string valueA, string valueB);

        int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);

        int Generic(Object pDataIN, out Object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);

        int GenerarRMT(Object pDataIN);

        void AsignaEmpresa(Object pDataIN);

        int EjecutarSQL(Object pDataIN, out Object pDataOUT, out String pStError);
    }

    /// <summary>
    /// AutoDual gives the class a dual class interface that carries its own public members,
    /// including the Midas.IAppServer ones. The ProgId and Guid are what COM registration uses to
    /// create instances.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8850B7EE-F900-40F8-A976-7138DC7F7EB9"), ComVisible(true)]
    [ProgId("KNmAcadmBD.KNmAcadm")]
    public class KNmAcadm : IKNmAcadm, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Current channel to the service. Dispose casts it to IClientChannel, and each
        /// Set_Appserver call, including the one inside InicializaServer, replaces it.
        /// </summary>
        private IKNmAcadmWCF com;
        /// <summary>
        /// Last input given to ProgramLogin, replayed by InicializaServer; it is null until
        /// ProgramLogin has run.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Outputs of the replayed login; only g_Txterror is read, as the COMException text when
        /// the replay returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Values from the last Set_Appserver call, used again by InicializaServer to build a fresh
        /// channel.
        /// </summary>
        private string g_server;
        private string g_service;
        /// <summary>
        /// Fixed text placed after the exception type name when a call times out or, in some
        /// methods, when the connection is lost.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmAcadm()
        {
        }
        private void InicializaServer()
        {
            // The channel is rebuilt before the login is replayed, so the replay and the caller's
            // retry both go over the new channel.
            Set_Appserver(g_server, g_service);
            // This replays the last input passed to ProgramLogin. A result of 1 becomes a
            // COMException carrying the server's error text, or the transport failure's, and the
            // retry never runs.
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }
        /// <summary>
        /// Nothing reaches the service before this runs; until then com is null, and a call fails
        /// with a NullReferenceException, which most methods then report as a COMException.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_server = valueA;
            g_service = valueB;
            com = new KactusDiscovery.ServiceWrapper<IKNmAcadmWCF>(valueA, valueB).Channel;
        }
        /// <summary>
        /// A null result is returned as DBNull.Value, so the COM caller receives a null variant
        /// rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object ret = com.AS_ApplyUpdates( ProviderName,  Delta,  MaxErrors,  out  ErrorCount, ref  OwnerData);
                if (ret == null)
                    return DBNull.Value;
                else
                    return ret;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException and is caught first, so a
                // fault raised by the server passes its message through and is never retried.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The same delta is sent once more after the reconnect. If this second call fails,
                // its exception leaves the method unconverted, because the other catch clauses do
                // not cover code running inside a catch block.
                InicializaServer();
                object ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out  ErrorCount, ref OwnerData);
                if (ret == null)
                    return DBNull.Value;
                else
                    return ret;
            }
            catch (TimeoutException ex)
            {
                // The server may already have applied the delta, so it is not sent again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Before the call, a null CommandText becomes "" and Params is wrapped in an array
            // unless it already is one. For example, Params = 5 is sent as {5}, and DBNull is sent
            // as {""}.
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] dataInc;
            if (Params is object[])
                dataInc = (object[])Params;
            else
            {
                dataInc = new object[1];
                dataInc[0] = Params;
            }
            try
            {
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataInc, ref OwnerData);
                // Params is set to "" after every successful call, so any array the service writes
                // back into dataInc never reaches the COM caller.
                Params = "";
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataInc, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, this method also rebuilds the channel on a timeout and
                // sends the request again.
                InicializaServer();
                object ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataInc, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_DataRequest(string ProviderName, Object Data)
        {
            object[] dataInc = null;
            try
            {
                // Any Data other than DBNull must already be an object array. Another value fails
                // this cast, and the general handler reports it as "System.InvalidCastException"
                // followed by the message. DBNull is sent as {""}.
                if (Data is DBNull == false)
                    dataInc = (object[])Data;
                else
                {
                    dataInc = new object[1];
                    dataInc[0] = "";
                }

                return com.AS_DataRequest(ProviderName, dataInc);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, dataInc);
            }
            catch (TimeoutException ex)
            {
                // Timeouts are not retried here. The caller gets the exception type name joined
                // directly to Message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetProviderNames()
        {
            try
            {
                // Takes no arguments; after a lost connection, the call is repeated once on the
                // rebuilt channel.
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by reference on both the first attempt and the retry, so the
                // caller sees whatever the last call that completed wrote into it.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public Object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Follows the same rules as AS_GetParams: a fault passes its message through, a
                // lost connection gets one retry, and a timeout gets none.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // This method never reconnects: a CommunicationException is reported with its own
                // message, and com keeps the failed channel until Set_Appserver runs again.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel is aborted because Close on a channel in the Faulted state
                // throws; in any other state, Close shuts it down gracefully. Only the current
                // channel is handled.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
        #region METODOS AGREGADOS
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        #endregion

        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast, so InicializaServer can replay it even if
                // this call fails. p_data_in must be an object array, or null; anything else fails
                // the cast and is thrown as a COMException.
                g_data_in = p_data_in;
                object[] pDataINC = (object[])p_data_in;
                object[] pDataOUT;
                // The server's return code and error text are passed back unchanged.
                // InicializaServer treats 1 as failure.
                int ret = com.ProgramLogin(pDataINC, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // On a transport failure or timeout, this returns 1 with the message in p_txtError
                // instead of throwing, as for a refused login, so InicializaServer throws it.
                p_data_out = 0;
                p_txtError = ex.Message;                
                return 1;
            }
            catch (TimeoutException ex)
            {
                // Timeouts are handled the same way as transport failures, so a replayed login
                // that times out also ends in a COMException from InicializaServer.
                p_data_out = 0;
                p_txtError = ex.Message;                
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            object[] pDataINC;
            // DBNull becomes {""}. Any other input is cast outside the try, so a value that is not
            // an array throws InvalidCastException directly instead of a COMException.
            if (pDataIN is DBNull)
            {
                pDataINC = new object[1];
                pDataINC[0] = "";
            }
            else
                pDataINC = (object[])pDataIN;
            try
            {
                object[] pDataOUTC;
                int ret = com.Generic(pDataINC, out pDataOUTC);
                pDataOUT = pDataOUTC;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Neither a lost connection nor a timeout is retried here. Both report the
                // exception type name followed by Message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        public DateTime BuscarFechaServidor()
        {
            try
            {
                // No argument conversion is needed; the DateTime from the service is returned as
                // it is.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // From this method on, the messages put two spaces between the type name and the
                // text.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // The code is passed as it is; because the method returns nothing, the caller only
                // learns of a failure through the COMException.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a pArrPrograma value that is not an array is
                // reported as an InvalidCastException COMException. The array the service fills is
                // returned through pDataOUT.
                object[] pArrProgramaC = (object[])pArrPrograma;
                object[] pDataOUTC;
                com.BuscarPathProgramaArreglo(pArrProgramaC, pStParams, pStTipUsua, pStCodUsua, out pDataOUTC);
                pDataOUT = pDataOUTC;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // pDataIN must be an object array; the service's integer result is returned
                // without change.
                object[] pDataINC = (object[])pDataIN;

                return com.GenerarRMT(pDataINC);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Same input rule as GenerarRMT, but nothing comes back apart from a possible
                // COMException.
                object[] pDataINC = (object[])pDataIN;
                com.AsignaEmpresa(pDataINC);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out String pStError)
        {
            try
            {
                object[] pDataINC = (object[])pDataIN;
                object[] pDataOUTC;
                // The service's result code and pStError are passed back unchanged; this method
                // never treats a code as failure itself.
                int ret = com.EjecutarSQL(pDataINC, out pDataOUTC, out pStError);
                pDataOUT = pDataOUTC;
                return ret;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The same input is sent once more after the reconnect. A failure in that resend
                // leaves the method without conversion to COMException.
                InicializaServer();
                // The cast is repeated because pDataINC from the try block is out of scope in the
                // catch.
                object[] pDataINC = (object[])pDataIN;
                object[] pDataOUTC;
                int ret = com.EjecutarSQL(pDataINC, out pDataOUTC, out pStError);
                pDataOUT = pDataOUTC;
                return ret;
            }
            catch (TimeoutException ex)
            {
                // The server may already have run the statement, so it is not sent again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
    }
}
