/*
 * Lists or launches the Windows shell applications registered for a file's extension, driven from
 * the command line. List and Open both walk the handlers from SHAssocEnumHandlers one at a time.
 * Open picks the handler whose GetName value equals the requested id, wraps the file in a shell
 * data object and invokes the handler on it. Main returns 0 on success and 1 on bad arguments or
 * any exception, whose message goes to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Melatonin {
  public class Handler {
    public string id;
    public string name;
  }

  [ComImport]
  [Guid("973810AE-9599-4B88-9E4D-6EE98C9552DA")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IEnumAssocHandlers {
    /// <summary>
    /// With count 1 each call yields at most one handler; the callers stop on any non-zero result
    /// or when fetched is not 1.
    /// </summary>
    [PreserveSig] int Next(uint count, out IAssocHandler handler, out uint fetched);
  }

  [ComImport]
  [Guid("F04061AC-1659-4A3F-A954-775AA57FC083")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IAssocHandler {
    void GetName([MarshalAs(UnmanagedType.LPWStr)] out string name);
    void GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string name);
    void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string path, out int index);
    [PreserveSig] int IsRecommended();
    void MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string description);
    void Invoke(IDataObject data);
  }

  public static class FileApps {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHAssocEnumHandlers(string ext, uint filter, out IEnumAssocHandlers handlers);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHParseDisplayName(string name, IntPtr binding, out IntPtr pidl, uint attrs, out uint result);

    [DllImport("shell32.dll", PreserveSig = false)]
    static extern void SHCreateDataObject(IntPtr folder, uint count, IntPtr[] children, IntPtr inner, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IDataObject result);

    public static List<Handler> List(string file) {
      IEnumAssocHandlers handlers;
      // Only the extension is passed, including its dot, so "a.txt" queries ".txt".
      SHAssocEnumHandlers(Path.GetExtension(file), 0, out handlers);
      var items = new List<Handler>();
      while (true) {
        IAssocHandler handler;
        uint count;
        if (handlers.Next(1, out handler, out count) != 0 || count != 1) break;
        string id, name;
        handler.GetName(out id);
        handler.GetUIName(out name);
        items.Add(new Handler { id = id, name = name });
        // Each handler is released once its names are copied out, and the enumerator is released
        // after the loop.
        Marshal.ReleaseComObject(handler);
      }
      Marshal.ReleaseComObject(handlers);
      return items;
    }

    public static void Open(string file, string id) {
      IEnumAssocHandlers handlers;
      SHAssocEnumHandlers(Path.GetExtension(file), 0, out handlers);
      try {
        while (true) {
          IAssocHandler handler;
          uint count;
          if (handlers.Next(1, out handler, out count) != 0 || count != 1) break;
          try {
            string itemId; handler.GetName(out itemId);
            // Continuing still runs the finally below, so skipped handlers are released too.
            if (itemId != id) continue;
            IntPtr item; uint unused;
            // The shell allocates this item identifier list, and the finally block below frees it
            // with FreeCoTaskMem.
            SHParseDisplayName(file, IntPtr.Zero, out item, 0, out unused);
            try {
              var iid = typeof(IDataObject).GUID;
              IDataObject data;
              SHCreateDataObject(IntPtr.Zero, 1, new IntPtr[] { item }, IntPtr.Zero, ref iid, out data);
              try { handler.Invoke(data); }
              finally { Marshal.ReleaseComObject(data); }
            } finally { Marshal.FreeCoTaskMem(item); }
            // Only the first matching handler is invoked; the finally blocks then release it and
            // the enumerator.
            return;
          } finally { Marshal.ReleaseComObject(handler); }
        }
      } finally { Marshal.ReleaseComObject(handlers); }
      // Reached only when no handler's id equals the requested id.
      throw new InvalidOperationException("Application is not associated with this file type");
    }
  }

  public static class Program {
    static string Json(string value) {
      var builder = new StringBuilder("\"");
      // A null value becomes an empty string, giving "\"\"".
      foreach (char c in (value ?? "")) {
        if (c == '\\' || c == '"') { builder.Append('\\'); builder.Append(c); }
        else if (c < 32) { builder.Append("\\u"); builder.Append(((int)c).ToString("x4")); }
        else builder.Append(c);
      }
      builder.Append('"');
      return builder.ToString();
    }
    [STAThread]
    public static int Main(string[] args) {
      // With no byte order mark, the output begins directly with "[".
      Console.OutputEncoding = new UTF8Encoding(false);
      try {
        if (args.Length < 2) return 1;
        // An "open" command without exactly three arguments fails the "list" check below and
        // returns 1.
        if (args[0] == "open" && args.Length == 3) { FileApps.Open(args[1], args[2]); return 0; }
        if (args[0] != "list") return 1;
        var items = new List<string>();
        foreach (Handler handler in FileApps.List(args[1])) items.Add("{\"id\":" + Json(handler.id) + ",\"name\":" + Json(handler.name) + "}");
        // Prints, for example, [{"id":"x","name":"Y"}], or [] when no handlers are found.
        Console.WriteLine("[" + String.Join(",", items.ToArray()) + "]");
        return 0;
      } catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
    }
  }
}
