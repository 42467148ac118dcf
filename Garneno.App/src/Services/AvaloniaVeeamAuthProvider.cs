using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Garneno.App.ViewModels;
using Garneno.App.Views;
using Garneno.Storage.Credentials;
using Garneno.Workflows.Veeam;

namespace Garneno.App.Services;

/// <summary>
/// Interactive <see cref="IVeeamAuthProvider"/>: returns a stored credential pair when present,
/// otherwise prompts with a credential dialog.
///
/// <para>Store shape: <c>vbr:&lt;hostname&gt;:user</c> / <c>vbr:&lt;hostname&gt;:pass</c>,
/// keyed by the hostname exactly as passed in.</para>
///
/// <para>Prompt surface: an Avalonia <see cref="CredentialDialog"/> ShowDialog-hosted on the main
/// window.</para>
/// </summary>
internal sealed class AvaloniaVeeamAuthProvider : IVeeamAuthProvider
{
    private readonly ICredentialStore _store;

    public AvaloniaVeeamAuthProvider(ICredentialStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// Stored pair when present, else an interactive prompt.
    /// </summary>
    public async Task<VeeamCredential?> GetCredentialAsync(
        string hostname, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostname);

        var username = _store.GetSecret("vbr:" + hostname + ":user");
        var password = _store.GetSecret("vbr:" + hostname + ":pass");
        // Both halves must be stored; a lone username or password is ignored and the user is
        // prompted again.
        if (username is not null && password is not null)
        {
            return new VeeamCredential(username, password);
        }

        // Checked only before prompting, so a stored pair is returned even for an
        // already-cancelled token.
        ct.ThrowIfCancellationRequested();
        var window = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        if (window is null)
        {
            return null; // no window to host the prompt → same as Cancel
        }

        var vm = new CredentialDialogViewModel(hostname);
        // WaitAsync stops the wait on cancellation but leaves the dialog open; the method then
        // throws rather than returning vm.Result.
        await new CredentialDialog(vm).ShowDialog(window).WaitAsync(ct);
        // Result is null when Cancel/dismiss ran.
        return vm.Result;
    }

    /// <summary>
    /// Persist the pair under the vbr:*:user/:pass tags.
    /// </summary>
    public Task StoreCredentialAsync(
        string hostname, VeeamCredential credential, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(hostname);
        ArgumentNullException.ThrowIfNull(credential);
        ct.ThrowIfCancellationRequested();

        // Two separate writes; if the second throws, the store holds a new username beside an old
        // or missing password.
        _store.SetSecret("vbr:" + hostname + ":user", credential.Username);
        _store.SetSecret("vbr:" + hostname + ":pass", credential.Password);
        return Task.CompletedTask;
    }
}
