/*
 * Declares a synchronous factory that builds one ISymbolStore from SymbolStoreOptions per call.
 */
namespace Garneno.WindowsDump;

public interface ISymbolStoreFactory
{
    ISymbolStore Create(SymbolStoreOptions options);
}
