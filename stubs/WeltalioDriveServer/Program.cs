// Stand-in for the Weltalio Drive service (API and object storage); see DriveServer.
//   dotnet run --project stubs/WeltalioDriveServer -- --urls http://127.0.0.1:5087 --data <dir>
namespace Weltalio.Drive.Stub;

public static class Program
{
    public static void Main(string[] args) => DriveServer.Build(args).Run();
}
