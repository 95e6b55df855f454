using System.Text;

namespace ZalvoZo;

/// <summary>
/// Bitácora: consola y archivo que rota por tamaño.
/// </summary>
public sealed class Registro : IDisposable
{
    private const long MaxBytes = 5 * 1024 * 1024;
    private readonly string _rutaLog;
    private StreamWriter? _escritor;
    private readonly object _candado = new();

    public Registro(string carpetaEstado)
    {
        Directory.CreateDirectory(carpetaEstado);
        _rutaLog = Path.Combine(carpetaEstado, "espejo.log");
        Abrir();
    }

    private void Abrir()
    {
        // FileShare.Read lets others read the log while it is open. AutoFlush puts each line on
        // disk before the size check.
        _escritor = new StreamWriter(new FileStream(_rutaLog, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8) { AutoFlush = true };
    }

    private void RotarSiToca()
    {
        try
        {
            // Checked after every write. Only one backup, ".1", is kept and it is replaced on each
            // rotation, so the log uses about 10 MB at most.
            if (new FileInfo(_rutaLog).Length < MaxBytes) return;
            _escritor?.Dispose();
            string viejo = _rutaLog + ".1";
            // If the move fails, the same file is opened again and the rotation is retried on the next write.
            try { if (File.Exists(viejo)) File.Delete(viejo); File.Move(_rutaLog, viejo); }
            finally { Abrir(); }
        }
        catch { /* rotar nunca debe tumbar la sincronización */ }
    }

    public void Info(string mensaje) => Escribir("  ", mensaje);
    public void Aviso(string mensaje) => Escribir("! ", mensaje);
    public void Error(string mensaje) => Escribir("X ", mensaje);

    private void Escribir(string nivel, string mensaje)
    {
        string linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {nivel}{mensaje}";
        // The lock keeps console lines, file lines and rotation in one order across threads.
        lock (_candado)
        {
            Console.WriteLine(linea);
            try { _escritor?.WriteLine(linea); RotarSiToca(); }
            catch { /* si no se puede escribir el archivo (p.e. disco lleno), no cae el ciclo */ }
        }
    }

    public void Dispose()
    {
        lock (_candado) { _escritor?.Dispose(); _escritor = null; }
    }
}
