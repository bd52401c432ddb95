namespace DorteRia.Core.Storage;

/// <summary>
/// Keeps the license record and the trial's first-run time in the single License row (Id 1).
/// </summary>
public sealed class LicenseStore : ILicenseStore
{
    private readonly ISqliteConnectionFactory _factory;

    public LicenseStore(ISqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Gives an all-null record while no license has been stored.
    /// </summary>
    public StoredLicense GetLicense()
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT LicenseKey, LicensedEmail, ActivatedAt, LastOnlineValidatedAt, LastValidationToken
            FROM License WHERE Id = 1;
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return new StoredLicense(null, null, null, null, null);
        }

        return new StoredLicense(
            DbValue.ToText(reader["LicenseKey"]),
            DbValue.ToText(reader["LicensedEmail"]),
            DbValue.ToDateTimeOffset(reader["ActivatedAt"]),
            DbValue.ToDateTimeOffset(reader["LastOnlineValidatedAt"]),
            DbValue.ToText(reader["LastValidationToken"]));
    }

    /// <summary>
    /// Replaces the license columns and leaves the first-run time as it is.
    /// </summary>
    public void SetLicense(StoredLicense license)
    {
        using var connection = _factory.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO License (Id, LicenseKey, LicensedEmail, ActivatedAt, LastOnlineValidatedAt, LastValidationToken)
            VALUES (1, @key, @email, @activated, @validated, @token)
            ON CONFLICT(Id) DO UPDATE SET
                LicenseKey = @key, LicensedEmail = @email, ActivatedAt = @activated,
                LastOnlineValidatedAt = @validated, LastValidationToken = @token;
            """;
        command.Parameters.AddWithValue("@key", DbValue.NullableText(license.LicenseKey));
        command.Parameters.AddWithValue("@email", DbValue.NullableText(license.LicensedEmail));
        command.Parameters.AddWithValue("@activated", DbValue.Text(license.ActivatedAt));
        command.Parameters.AddWithValue("@validated", DbValue.Text(license.LastOnlineValidatedAt));
        command.Parameters.AddWithValue("@token", DbValue.NullableText(license.LastValidationToken));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The first value given is stored and returned ever after. A stored value that no longer
    /// parses reads as MinValue, so a damaged row ends the trial instead of restarting it.
    /// </summary>
    public DateTimeOffset GetOrInitFirstRunAt(DateTimeOffset now)
    {
        using var connection = _factory.Open();
        using var transaction = connection.BeginTransaction();
        using (var init = connection.CreateCommand())
        {
            init.Transaction = transaction;
            init.CommandText =
                """
                INSERT INTO License (Id, FirstRunAt) VALUES (1, @now)
                ON CONFLICT(Id) DO UPDATE SET FirstRunAt = @now WHERE FirstRunAt IS NULL;
                """;
            init.Parameters.AddWithValue("@now", DbValue.Text(now));
            init.ExecuteNonQuery();
        }

        using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT FirstRunAt FROM License WHERE Id = 1;";
        var stored = DbValue.ToDateTimeOffset(read.ExecuteScalar()) ?? DateTimeOffset.MinValue;
        transaction.Commit();
        return stored;
    }
}
