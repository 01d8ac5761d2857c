/*
 * Declares a lookup that maps an ISBN string to a Book model.
 */
using CalroRo.Models;

namespace CalroRo.Helpers
{
    public interface ISBNService
    {
        Book FindByISBN(string isbn);
    }
}
