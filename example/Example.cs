// Plays a COM client's part (there is no COM here, so it creates KNmAcadm directly rather than by
// its ProgId) and makes the calls of a short session against the application server.
using System;
using System.Runtime.InteropServices;
using KNmAcadmBD;

static class Example
{
    static void Main(string[] args)
    {
        // KNmAcadm is disposed when the session block ends, including after an early return or a
        // caught COMException.
        using (var acadm = new KNmAcadm())
        {
            // The arguments are server, service, then two values for the login, so fewer than four
            // throws IndexOutOfRangeException before the second call that needs them.
            acadm.Set_Appserver(args[0], args[1]);
            object login;
            string error;
            int result = acadm.ProgramLogin(new object[] { args[2], args[3] }, out login, out error);
            // A result of 1 is a refusal with its text in error; anything else prints what login
            // holds.
            Console.WriteLine("ProgramLogin: " + result + (result == 1 ? " refused: " + error : " as " + Show(login)));
            if (result == 1)
                return;
            try
            {
                Console.WriteLine("BuscarFechaServidor: " + acadm.BuscarFechaServidor());
                object rows;
                result = acadm.EjecutarSQL(new object[] { "SELECT * FROM EMPLEADOS", 10 }, out rows, out error);
                Console.WriteLine("EjecutarSQL: " + result + " " + Show(rows) + " " + error);
                string providers = (string)acadm.AS_GetProviderNames();
                Console.WriteLine("AS_GetProviderNames: " + providers);
                object parameters = 10, ownerData = "";
                int count;
                // The first name in the comma-separated provider list is used; an empty list
                // splits to one empty name. Both ref values may come back replaced.
                object records = acadm.AS_GetRecords(providers.Split(',')[0], -1, out count, 0, "SELECT * FROM EMPLEADOS", ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + count + " record(s): " + records);
            }
            catch (COMException ex)
            {
                Console.WriteLine("COMException: " + ex.Message);
            }
        }
    }

    static string Show(object value)
    {
        // Arrays print as their items in braces; anything else goes through Convert.ToString,
        // which gives an empty string for null.
        return value is object[] ? "{ " + string.Join(", ", (object[])value) + " }" : Convert.ToString(value);
    }
}
