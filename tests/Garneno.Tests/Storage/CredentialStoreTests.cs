using Garneno.Storage.Credentials;
using Xunit;

namespace Garneno.Tests.Storage;

public class CredentialStoreTests
{
    [Fact]
    public void FactoryStoreSetsReadsAndDeletesSecretsInAProtectedFile()
    {
        // A fresh edition name per run gives the store its own folder under ApplicationData. The
        // finally block removes that folder.
        var edition = "GarnenoTest" + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), edition);
        try
        {
            var store = CredentialStoreFactory.Create(edition + ":");
            Assert.Null(store.GetSecret("anthropic-api-key"));

            store.SetSecret("anthropic-api-key", "sk-test-1");
            store.SetSecret("vbr:host1:pass", "p@ss");
            // A second instance, as a later start would make, reads what the first wrote.
            Assert.Equal("sk-test-1", CredentialStoreFactory.Create(edition + ":").GetSecret("anthropic-api-key"));

            store.DeleteSecret("anthropic-api-key");
            // Deleting a key that was never set returns without error.
            store.DeleteSecret("never-set");
            Assert.Null(store.GetSecret("anthropic-api-key"));
            Assert.Equal("p@ss", store.GetSecret("vbr:host1:pass"));

            var file = Path.Combine(folder, "credentials.json");
            // Off Windows, the file holds the secret as text and only the owner may read or write
            // it. On Windows, the secret must not appear in the file text.
            if (!OperatingSystem.IsWindows())
            {
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
                Assert.Contains("p@ss", File.ReadAllText(file));
            }
            else
            {
                Assert.DoesNotContain("p@ss", File.ReadAllText(file));
            }
        }
        finally
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}
