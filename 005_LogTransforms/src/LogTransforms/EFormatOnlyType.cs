/*
 * Lists format kinds numbered from 1, so the default zero names no member.
 */
namespace LogTransforms
{
    public enum EFormatOnlyType
    {
        Text = 1
        , Html
        , DetailedHtml
        , EmailBody
    }
}
