// The namespace SqliteJobWriter imports for the workspace database layer.
namespace Velocity.Services.Db { }
