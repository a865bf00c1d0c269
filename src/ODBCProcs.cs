/*
 * Runs SQL Server bulk copy between tables or queries and data files through the ODBC driver
 * manager and a SQL Server ODBC driver found at runtime. When the type is first used, a static
 * initializer loads the first driver DLL it finds, builds a matching connection-string template
 * and binds the driver's bcp_init, bcp_control and bcp_exec entry points. Each instance owns one
 * environment handle and one connection handle. Call Init first, then Connect, then DoBcp as many
 * times as needed, and Done last to disconnect and free both handles.
 */
namespace ZBackup
{
  using System;
  using System.Text;
  using System.Runtime.InteropServices;

  public class ODBCProcs
  {

    /// <summary>
    /// Set only after SQLDriverConnect succeeds, so Done calls SQLDisconnect only on a live
    /// connection.
    /// </summary>
    private bool IsConnected = false;
    /// <summary>
    /// Reflects the most recent DoBcp call, which returns a row count rather than a status.
    /// </summary>
    public bool LastSucceeded = true;

    private const short SQL_HANDLE_ENV = 1;
    private const short SQL_HANDLE_DBC = 2;
    private const int SQL_ATTR_ODBC_VERSION = 200;
    private const int SQL_OV_ODBC3 = 3;
    private const int SQL_IS_INTEGER = -6;

    /// <summary>
    /// Completion modes for SQLDriverConnect; Connect always uses NOPROMPT, so a missing
    /// connection-string value makes the connect fail instead of opening a dialog.
    /// </summary>
    public const ushort SQL_DRIVER_NOPROMPT = 0;
    public const ushort SQL_DRIVER_COMPLETE = 1;
    public const ushort SQL_DRIVER_PROMPT = 2;
    public const ushort SQL_DRIVER_COMPLETE_REQUIRED = 3;

    /// <summary>
    /// Connection attribute that Init sets on the connection handle before any connect, so that the
    /// bcp_ functions can use the connection.
    /// </summary>
    public const int SQL_COPT_SS_BCP = 1219;
    public const int SQL_BCP_ON = 1;

    public const int DB_IN = 1;
    public const int DB_OUT = 2;

    /// <summary>
    /// Option codes passed to bcp_control in DoBcp.
    /// </summary>
    public const int BCPFILECP = 12;
    public const int BCPKEEPIDENTITY = 8;
    public const int BCPBATCH = 4;
    public const int BCPHINTSW = 11;
    public const int BCPFILECP_RAW = -1;
    public const int BCPKEEPNULLS = 5;

    /// <summary>
    /// ODBC return codes; isOK treats only the first two as success.
    /// </summary>
    public const short SQL_SUCCESS = 0;
    public const short SQL_SUCCESS_WITH_INFO = 1;
    public const short SQL_STILL_EXECUTING = 2;
    public const short SQL_NEED_DATA = 99;
    public const short SQL_NO_DATA = 100;
    public const short SQL_ERROR = -1;
    public const short SQL_INVALID_HANDLE = -2;

    /// <summary>
    /// Signatures for the bulk-copy functions, which are bound from the loaded driver DLL rather
    /// than declared with DllImport, because the DLL name is only known at runtime.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate short Bcp_control (IntPtr HDatabase, int eOption, IntPtr ivalue); 
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate short Bcp_exec(IntPtr HDatabase, out int rows);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate short Bcp_init(IntPtr HDatabase, string szTableName, string szFileName, string szErrorFile, int dir);

    /// <summary>
    /// Shared by all instances and set once by InitNativeClient.
    /// </summary>
    static Bcp_control bcp_control = null;
    static Bcp_exec bcp_exec = null;
    static Bcp_init bcp_init = null;

    private IntPtr hEnvironment;
    private IntPtr hDatabase;
    private int status;

    [DllImport("odbc32.dll")]
    private static extern short SQLAllocHandle(
      short hType,
      IntPtr inputHandle,
      out IntPtr outputHandle);

    [DllImport("odbc32.dll")]
    private static extern short SQLSetEnvAttr(
      IntPtr henv,
      int attribute,
      IntPtr valuePtr,
      int strLength);

    [DllImport("odbc32.dll")]
    private static extern short SQLSetConnectAttr(
      IntPtr hconn,
      int attribute,
      IntPtr valuePtr,
      int strLength);

    [DllImport("odbc32.dll")]
    private static extern short SQLFreeHandle(
      short hType,
      IntPtr handle);

    [DllImport("odbc32.dll", CharSet=CharSet.Ansi)]
    private static extern short SQLDriverConnect(
      IntPtr hdbc,
      IntPtr hwnd,
      string szConnStrIn,
      short cbConnStrIn,
      StringBuilder szConnStrOut,
      short cbConnStrOutMax,
      out short pcbConnStrOut,
      ushort fDriverCompletion);

    [DllImport("odbc32.dll", CharSet=CharSet.Ansi)]
    private static extern short SQLDisconnect(
      IntPtr ConnectionHandle);

    [DllImport("odbc32.dll", CharSet=CharSet.Ansi)]
    private static extern short SQLError(
      IntPtr EnvironmentHandle,
      IntPtr ConnectionHandle,
      IntPtr StatementHandle,
      StringBuilder Sqlstate,
      out int NativeError,
      StringBuilder MessageText,
      short BufferLength,
      out short TextLength);

    [DllImport("odbc32.dll", CharSet=CharSet.Ansi)]
    private static extern short SQLGetDiagRec(
      short handleType,
      IntPtr statementHandle,
      short record,
      StringBuilder sqlState,
      out int nativeError,
      StringBuilder errorMsg,
      short errorMsgMax,
      out short errorMsgLength);

    [DllImport("kernel32.dll")]
    public static extern IntPtr LoadLibrary(string dllToLoad);

    [DllImport("kernel32.dll")]
    public static extern IntPtr GetProcAddress (IntPtr hModule, string procedureName);

    [DllImport("kernel32.dll")]
    public static extern bool FreeLibrary (IntPtr hModule);

    /// <summary>
    /// Static field initializers run when the type is first used, so a missing driver throws then
    /// and reaches the caller wrapped in a TypeInitializationException.
    /// </summary>
    private static bool IsInitialized =  InitNativeClient();
    public static string OdbcStr;
    private static bool InitNativeClient() {
      // Pairs of DLL name and version text, newest first; the loop steps by two and takes the
      // first DLL that loads.
      string[] drivers = new string[] {"msodbcsql17.dll", "17", "msodbcsql13.dll", "13", "msodbcsql11.dll", "11", "sqlncli11.dll", " 11.0", "sqlncli10.dll", " 10.0", "sqlncli.dll", "" };
      for (int i = 0; i < drivers.Length; i+=2) {
        string nativeclient = "Driver={{SQL Server Native Client###}};Server={0};Database={1};{2}";
        string odbcdriver = "Driver={{ODBC Driver ### for SQL Server}};Server={0};Database={1};{2}";
        IntPtr lib = LoadLibrary(drivers[i]);
        if (lib != IntPtr.Zero) {
          // The first three pairs are ODBC Driver DLLs; the rest use the Native Client name. For
          // "17" the template becomes Driver={{ODBC Driver 17 for SQL Server}};..., and
          // string.Format later turns the doubled braces into single ones. For " 11.0" it gives
          // "SQL Server Native Client 11.0", and "" gives plain "SQL Server Native Client".
          if (i<6) OdbcStr = odbcdriver.Replace("###", drivers[i+1]); else OdbcStr = nativeclient.Replace("###", drivers[i+1]);
          bcp_exec = (Bcp_exec)Marshal.GetDelegateForFunctionPointer(GetProcAddress(lib, "bcp_exec"), typeof(Bcp_exec));
          bcp_control = (Bcp_control)Marshal.GetDelegateForFunctionPointer(GetProcAddress(lib, "bcp_control"), typeof(Bcp_control));
          // The Unicode entry point is bound, which matches the CharSet.Unicode delegate.
          bcp_init = (Bcp_init)Marshal.GetDelegateForFunctionPointer(GetProcAddress(lib, "bcp_initW"), typeof(Bcp_init));
          return true;
        }
      }
      throw new Exception("Cannot Find Sql Native Client");
    }
    /// <summary>
    /// Reads the first pending error from the environment, the connection and the given statement
    /// handle, and returns an empty string if none can be read.
    /// </summary>
    public string GetError(IntPtr stmt)  {
      StringBuilder sqlState = new StringBuilder(256);
      StringBuilder errorMsg = new StringBuilder(256);
      int nativeError;
      short errorMsgLength, errorMsgMax = (short) errorMsg.Capacity;
      string ret = "";
      if (isOK(SQLError(
        hEnvironment,
        hDatabase,
        stmt,
        sqlState,
        out nativeError,
        errorMsg,
        errorMsgMax,
        out errorMsgLength))) {
        string msg = errorMsg.ToString();
        // Keeps the text after the last ']', dropping the bracketed source prefixes; if there is
        // no ']', pos is -1 and the whole message is kept.
        int pos = msg.LastIndexOf("]");
        ret = msg.Substring(pos + 1).Trim();
      }
      return ret;
    }
    /// <summary>
    /// Same as GetError, but reads diagnostic record 1 from the connection handle only; stmt is not
    /// used.
    /// </summary>
    public string GetDiagError(IntPtr stmt)  {
      StringBuilder sqlState = new StringBuilder(256);
      StringBuilder errorMsg = new StringBuilder(256);
      int nativeError;
      short errorMsgLength, errorMsgMax = (short) errorMsg.Capacity;
      string ret = "";
      if (isOK(SQLGetDiagRec(
        SQL_HANDLE_DBC,
        hDatabase,
        1,
        sqlState,
        out nativeError,
        errorMsg,
        errorMsgMax,
        out errorMsgLength))) {
        string msg = errorMsg.ToString();
        int pos = msg.LastIndexOf("]");
        ret = msg.Substring(pos + 1).Trim();
      }
      return ret;
    }

    private static bool isOK(int ret) {
      return ret == SQL_SUCCESS || ret == SQL_SUCCESS_WITH_INFO;
    }

    /// <summary>
    /// On failure, throws with the driver's message followed by the connection string that was
    /// tried.
    /// </summary>
    private void driverConnect(string connstr, ushort driverCompletion) {
      StringBuilder connOut = new StringBuilder(1024);
      short len = 0;
      if (!isOK(SQLDriverConnect(
        hDatabase,
        IntPtr.Zero,
        connstr,
        (short)connstr.Length,
        connOut,
        1024,
        out len,
        driverCompletion))) { 
        string msg = GetError(IntPtr.Zero);
        msg += "\nconnection string:\n\t" + connstr;
        throw new Exception(msg);
      }
      IsConnected = true;
    }

    public void Connect(string connstr) {
      driverConnect(connstr, SQL_DRIVER_NOPROMPT);
    }

    /// <summary>
    /// Fills the template that InitNativeClient chose: {0} is the server, {1} the database, and {2}
    /// the text built from the user and password.
    /// </summary>
    public void Connect(string server, string database, string user, string password) {
      Connect (string.Format (OdbcStr, server, database, XBcp.ODBCUser (user, password)));
    }

    /// <summary>
    /// Must run before Connect, which uses the hDatabase handle allocated here. The ODBC 3 version
    /// has to be set on the environment before a connection handle can be allocated from it.
    /// </summary>
    public void Init(bool bcpon) {
      status = SQLAllocHandle(SQL_HANDLE_ENV, IntPtr.Zero, out hEnvironment);
      status = SQLSetEnvAttr(hEnvironment,SQL_ATTR_ODBC_VERSION,(IntPtr)SQL_OV_ODBC3,0);
      status = SQLAllocHandle(SQL_HANDLE_DBC, hEnvironment, out hDatabase);
      if (bcpon) status = SQLSetConnectAttr(hDatabase, SQL_COPT_SS_BCP, (IntPtr)SQL_BCP_ON,SQL_IS_INTEGER);
    }

    public void Done() {
      if (IsConnected) status = SQLDisconnect(hDatabase);
      IsConnected = false;
      status = SQLFreeHandle(SQL_HANDLE_DBC, hDatabase);
      status = SQLFreeHandle(SQL_HANDLE_ENV, hEnvironment);
    }

    /// <summary>
    /// Exports when export is true, otherwise imports. If bcp_init fails, it returns -1 and sets
    /// LastSucceeded to false.
    /// </summary>
    public int DoBcp(string tablename, string filename, bool export, string selectstmt = null) {
      short ret;
      int rows = -1;
      // When a query is given, bcp_init gets a null table name and the query is passed as a hint
      // instead.
      if (selectstmt != null) tablename = null;
      if (isOK(ret = bcp_init(hDatabase, tablename, filename, null, export ? DB_OUT : DB_IN))) {
        // Raw code page, identity values kept, nulls kept, and a commit every 4096 rows.
        ret = bcp_control(hDatabase, BCPFILECP, (IntPtr)BCPFILECP_RAW);
        ret = bcp_control(hDatabase, BCPKEEPIDENTITY, (IntPtr)1);
        ret = bcp_control(hDatabase, BCPKEEPNULLS, (IntPtr)1);
        ret = bcp_control(hDatabase, BCPBATCH, (IntPtr)4096);
        unsafe {
          // "NN" only gives fixed a string to pin; its pointer is passed only when selectstmt is
          // not null.
          string selstmt = selectstmt != null ? selectstmt : "NN";
          // The query string stays pinned until bcp_exec finishes, because the driver reads it
          // through this pointer during execution.
          fixed (char* hintswptr = selstmt) {
            if (selectstmt != null) ret = bcp_control(hDatabase, BCPHINTSW, (IntPtr)hintswptr);
            ret = bcp_exec(hDatabase, out rows);
          }
        }
        // Only the status of the final call, bcp_exec, decides success.
        LastSucceeded = isOK(ret);
      } else {
        LastSucceeded = false;
      }
      return rows;
    }



  }
}
