/*
 * Declares the connection, factory and refresh contracts, plus the verb enum used by HttpHelper.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

internal interface IConnectionFactory
{

    IConnection OpenConnection();
}

internal interface IConnection
{

    bool IsOpen();

    object GetState();

    void Close();
}

internal interface IRefreshable
{
    void Refresh();
}

/// <summary>
/// EchoHttpResponse uses ToString() of these members as the HTTP method, so the names must match
/// the verb spelling.
/// </summary>
internal enum RequestMethod
{

    GET = 0,

    POST = 1,
}
