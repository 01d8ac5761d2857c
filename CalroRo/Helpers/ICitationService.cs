/*
 * Declares how a content item and a reference format become a citation string.
 */
using DalsaLor.Models;

namespace CalroRo.Helpers
{
    internal interface ICitationService
    {
        string CreateCitation(Content drContent, ReferenceFormats referenceFormats);
    }
}
