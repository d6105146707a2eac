// A plain stand-in for the application server that KNmAcadm talks to: it serves the contract
// IKNmAcadmWCF over net.tcp on loopback, keeps a login for each session and answers each call
// from what it was sent. It holds none of the real server's data or business rules.
using System;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KNmAcadmBD.ServiceReference;

namespace AppServer
{
    // Mono sends a FaultException's own text to the client only with IncludeExceptionDetailInFaults.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppService : IKNmAcadmWCF
    {
        static string[] providers = new string[0];
        string user;

        /// <summary>Opens the service on net.tcp://localhost:port/service, knowing the providers named.</summary>
        public static ServiceHost Open(int port, string service, params string[] providerNames)
        {
            providers = providerNames;
            var host = new ServiceHost(typeof(AppService));
            // Mono listens on every interface for "localhost", so the listen address is loopback's own.
            host.AddServiceEndpoint(typeof(IKNmAcadmWCF), new NetTcpBinding(SecurityMode.None),
                new Uri("net.tcp://localhost:" + port + "/" + service), new Uri("net.tcp://127.0.0.1:" + port + "/" + service));
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            var host = Open(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            Console.WriteLine("AppServer listening on " + host.Description.Endpoints[0].Address +
                " with providers " + string.Join(", ", providers) + "; Enter stops it");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            host.Close();
        }

        /// <summary>Shows values as they came in: strings quoted, null as null, arrays in braces.</summary>
        static string Describe(params object[] values)
        {
            return string.Join(" ", values.Select(v => v == null ? "null" : v is string ? "\"" + v + "\""
                : v is object[] ? "{" + string.Join(", ", ((object[])v).Select(i => Describe(i))) + "}"
                : Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        /// <summary>Prints the call; refuses any call but ProgramLogin in a session with no login.</summary>
        void Received(string operation, params object[] values)
        {
            Console.WriteLine(operation + " " + Describe(values));
            if (operation != "ProgramLogin" && user == null)
                throw new FaultException("Login required: call ProgramLogin first on this session");
        }

        void Known(string providerName)
        {
            if (!providers.Contains(providerName))
                throw new FaultException("Unknown provider: " + providerName);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            object first = pDataIN.FirstOrDefault();
            Received("ProgramLogin", first);
            string name = Convert.ToString(first);
            if (name == "")
            {
                pDataOUT = new object[0];
                pStError = "Login refused: the user is empty";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Received("Generic", (object)pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Received("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Received("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Received("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(p => (object)System.IO.Path.Combine(Environment.CurrentDirectory, Convert.ToString(p))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Received("GenerarRMT", (object)pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Received("AsignaEmpresa", (object)pDataIN);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Received("EjecutarSQL", (object)pDataIN);
            pDataOUT = pDataIN;
            pStError = "";
            return pDataIN.Length;
        }

        public object AS_GetProviderNames()
        {
            Received("AS_GetProviderNames");
            return string.Join(",", providers);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Received("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            Known(ProviderName);
            // One record for each parameter, after the command text.
            RecsOut = Params.Length;
            return Describe(CommandText, Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Received("AS_DataRequest", ProviderName, Data);
            Known(ProviderName);
            return Describe((object)Data);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Received("AS_GetParams", ProviderName, OwnerData);
            Known(ProviderName);
            return Describe(OwnerData);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Received("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            Known(ProviderName);
            return Describe(Row, RequestType);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Received("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            Known(ProviderName);
            ErrorCount = 0;
            return null;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Received("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            Known(ProviderName);
        }
    }
}
