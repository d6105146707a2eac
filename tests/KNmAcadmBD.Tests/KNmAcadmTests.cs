// Drives KNmAcadm as a COM client does, against the stand-in application server opened in process.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text.RegularExpressions;
using AppServer;
using KNmAcadmBD;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, so each test has its own port, host and KNmAcadm, and
/// Dispose undoes the console redirect and closes the host.
/// </summary>
public class KNmAcadmTests : IDisposable
{
    const string Service = "KNmAcadmWCF";
    const string Refused = "Login refused: the user is empty";
    const string Inactivity = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
    readonly int port;
    readonly TextWriter console = Console.Out;
    /// <summary>
    /// The server prints one line for each call it receives, so redirecting the console here lets
    /// tests check what actually reached it.
    /// </summary>
    readonly StringWriter received = new StringWriter();
    readonly KNmAcadm acadm = new KNmAcadm();
    ServiceHost host;
    /// <summary>
    /// owner starts as "o" so tests can see whether it comes back unchanged. The other fields serve
    /// as out and ref targets.
    /// </summary>
    object data, owner = "o", parameters;
    string error;
    int count;

    public KNmAcadmTests()
    {
        // Binding to port 0 makes the system pick a free port. Its number is kept and the listener
        // is released so that the host can open on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        OpenHost();
        Console.SetOut(received);
        // The server is given as host:port, the form the channel address is built from.
        acadm.Set_Appserver("localhost:" + port, Service);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        host.Close();
    }

    int LogIn(string user)
    {
        // The server reads only the first item. An empty user is refused with result 1 and the
        // Refused text.
        return acadm.ProgramLogin(new object[] { user, "secreto" }, out data, out error);
    }

    void OpenHost()
    {
        host = AppService.Open(port, Service, "EMPLEADOS", "CARGOS");
    }

    /// <summary>
    /// Reopening on the same port gives a host with no sessions, so the client's old session and
    /// its login are gone.
    /// </summary>
    void LoseSession()
    {
        host.Close();
        OpenHost();
    }

    [Fact]
    public void LogsInThroughTheChannelThatSetAppserverBuilds()
    {
        Assert.Equal(0, LogIn("ana"));
        Assert.Equal(new object[] { "ana" }, data);
        Assert.Equal("", error);
        LoseSession();
        // A login sent over the lost session is expected to fail with result 1 and some error
        // text.
        Assert.Equal(1, LogIn("ana"));
        Assert.NotEqual("", error);
    }

    [Fact]
    public void RefusedLoginAndCallsWithoutLoginCarryTheServersText()
    {
        Assert.Equal(1, LogIn(""));
        Assert.Equal(Refused, error);
        var ex = Assert.Throws<COMException>(() => acadm.BuscarFechaServidor());
        Assert.Equal("Login required: call ProgramLogin first on this session", ex.Message);
    }

    [Fact]
    public void CallsGiveBackTheServersAnswer()
    {
        LogIn("ana");
        Assert.Equal(2, acadm.Generic(new object[] { "a", 1 }, out data));
        Assert.Equal(new object[] { "a", 1 }, data);
        // DBNull.Value is expected to arrive as a one-item array holding "", which the server
        // echoes with length 1.
        Assert.Equal(1, acadm.Generic(DBNull.Value, out data));
        Assert.Equal(new object[] { "" }, data);
        Assert.InRange(acadm.BuscarFechaServidor(), DateTime.Now.AddSeconds(-10), DateTime.Now);
        acadm.BuscarPathProgramaArreglo(new object[] { "NMNOMINA", "NMCARGOS" }, "", "A", "ana", out data);
        // The server joins each name to its working directory, so only file names are compared.
        Assert.Equal(new[] { "NMNOMINA", "NMCARGOS" }, Array.ConvertAll((object[])data, p => Path.GetFileName((string)p)));
        Assert.Equal(3, acadm.GenerarRMT(new object[] { 1, 2, 3 }));
        Assert.Equal(1, acadm.EjecutarSQL(new object[] { "SELECT 1" }, out data, out error));
        Assert.Equal(new object[] { "SELECT 1" }, data);
        Assert.Equal("", error);
    }

    [Fact]
    public void ProgramExitsAndCompanyReachTheServer()
    {
        LogIn("ana");
        acadm.ActualizarSalidas("NMNOMINA");
        acadm.AsignaEmpresa(new object[] { "01" });
        // These calls return nothing, so their arrival is checked in the captured lines: strings
        // quoted, arrays in braces.
        Assert.Contains("ActualizarSalidas \"NMNOMINA\"", received.ToString());
        Assert.Contains("AsignaEmpresa {\"01\"}", received.ToString());
    }

    [Fact]
    public void ProviderReadsSendWhatTheCommentsSay()
    {
        LogIn("ana");
        Assert.Equal("EMPLEADOS,CARGOS", acadm.AS_GetProviderNames());
        parameters = DBNull.Value;
        // A null command and DBNull parameters are expected to arrive as "" and {""}. The server
        // counts one record for each parameter, giving 1.
        Assert.Equal("\"\" {\"\"}", acadm.AS_GetRecords("EMPLEADOS", -1, out count, 0, null, ref parameters, ref owner));
        Assert.Equal(1, count);
        parameters = new object[] { 5, "x" };
        Assert.Equal("\"SELECT\" {5, \"x\"}", acadm.AS_GetRecords("EMPLEADOS", -1, out count, 0, "SELECT", ref parameters, ref owner));
        Assert.Equal(2, count);
        Assert.Equal("", parameters);
        Assert.Equal("{\"\"}", acadm.AS_DataRequest("EMPLEADOS", DBNull.Value));
        Assert.Equal("\"o\"", acadm.AS_GetParams("CARGOS", ref owner));
        Assert.Equal("7 1", acadm.AS_RowRequest("CARGOS", 7, 1, ref owner));
    }

    [Fact]
    public void ProviderWritesGiveBackDBNullErrorCountAndOwnerData()
    {
        LogIn("ana");
        // The server returns null, which the client is expected to turn into DBNull.Value.
        Assert.Equal(DBNull.Value, acadm.AS_ApplyUpdates("EMPLEADOS", "delta", 0, out count, ref owner));
        Assert.Equal(0, count);
        Assert.Equal("o", owner);
        parameters = 5;
        acadm.AS_Execute("CARGOS", "DELETE", ref parameters, ref owner);
        Assert.Equal(5, parameters);
        Assert.Equal("o", owner);
        Assert.Contains("AS_Execute \"CARGOS\" \"DELETE\" 5 \"o\"", received.ToString());
    }

    [Fact]
    public void FaultsAndBadInputBecomeCOMExceptions()
    {
        LogIn("ana");
        var ex = Assert.Throws<COMException>(() => acadm.AS_GetParams("NOMINAS", ref owner));
        Assert.Equal("Unknown provider: NOMINAS", ex.Message);
        ex = Assert.Throws<COMException>(() => acadm.AS_DataRequest("EMPLEADOS", 5));
        // Data that is not an array is expected to fail on the client side, with the cast error's
        // text in the COMException.
        Assert.StartsWith("System.InvalidCastException", ex.Message);
    }

    [Fact]
    public void ALostSessionIsSurvivedWithTheLoginReplayed()
    {
        LogIn("ana");
        LoseSession();
        parameters = 5;
        Assert.Equal("\"\" {5}", acadm.AS_GetRecords("EMPLEADOS", -1, out count, 0, "", ref parameters, ref owner));
        // Two ProgramLogin lines are expected: the first login and the one replayed on the new
        // session.
        Assert.Equal(2, Regex.Matches(received.ToString(), "ProgramLogin \"ana\"").Count);
        LoseSession();
        var ex = Assert.Throws<COMException>(() => acadm.Generic(new object[] { "x" }, out data));
        // After a second loss the call is expected to fail with the inactivity text instead of
        // another replay.
        Assert.EndsWith(Inactivity, ex.Message);
        acadm.Dispose();
    }

    [Fact]
    public void WritesThatTimeOutAreNotSentAgain()
    {
        LogIn("ana");
        LoseSession();
        var ex = Assert.Throws<COMException>(() => acadm.EjecutarSQL(new object[] { "INSERT" }, out data, out error));
        Assert.EndsWith(Inactivity, ex.Message);
        LoseSession();
        ex = Assert.Throws<COMException>(() => acadm.AS_ApplyUpdates("EMPLEADOS", "delta", 0, out count, ref owner));
        Assert.EndsWith(Inactivity, ex.Message);
        // Neither write is expected to reach the server after a lost session. A later EjecutarSQL
        // on a fresh session is expected to succeed.
        Assert.DoesNotContain("EjecutarSQL", received.ToString());
        Assert.DoesNotContain("AS_ApplyUpdates", received.ToString());
        Assert.Equal(1, acadm.EjecutarSQL(new object[] { "INSERT" }, out data, out error));
    }

    [Fact]
    public void ARefusedReloginBecomesACOMExceptionWithTheServersText()
    {
        LogIn("ana");
        Assert.Equal(1, LogIn(""));
        LoseSession();
        parameters = 5;
        // The replayed login is expected to be the last one sent, the empty user, so its refusal
        // text becomes the exception message.
        var ex = Assert.Throws<COMException>(() => acadm.AS_GetRecords("EMPLEADOS", -1, out count, 0, "", ref parameters, ref owner));
        Assert.Equal(Refused, ex.Message);
    }
}
