using System.Text.Json;
using DorteRia.Core.Models;

namespace DorteRia.Core.Storage;

/// <summary>
/// Keeps the break customization as one JSON document in the single Customization row (Id 1).
/// </summary>
public sealed class CustomizationStore : ICustomizationStore
{
    private readonly ISqliteConnectionFactory _factory;

    public CustomizationStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public event EventHandler<BreakCustomization>? Changed;

    /// <summary>
    /// Gives a fresh default customization while nothing is saved, or when the saved document can
    /// no longer be read, so a break never fails on its decoration.
    /// </summary>
    public BreakCustomization Load()
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Json FROM Customization WHERE Id = 1;";
        if (DbValue.ToText(command.ExecuteScalar()) is not { } json)
        {
            return new BreakCustomization();
        }

        try
        {
            return JsonSerializer.Deserialize<BreakCustomization>(json) ?? new BreakCustomization();
        }
        catch (JsonException)
        {
            return new BreakCustomization();
        }
    }

    public void Save(BreakCustomization customization)
    {
        using (var connection = _factory.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                INSERT INTO Customization (Id, Json, UpdatedAt) VALUES (1, @json, @updatedAt)
                ON CONFLICT(Id) DO UPDATE SET Json = @json, UpdatedAt = @updatedAt;
                """;
            command.Parameters.AddWithValue("@json", JsonSerializer.Serialize(customization));
            command.Parameters.AddWithValue("@updatedAt", DbValue.Text(DateTimeOffset.Now));
            command.ExecuteNonQuery();
        }

        // Raised after the row is written, with a copy, so handlers that reload see the new values
        // and cannot change the caller's object.
        Changed?.Invoke(this, customization.Clone());
    }
}
