/*
 * Holds a game shell's fixed naming, boot target, starting viewport and optional gateway URL, plus
 * the token grid's cell size and turn step. Blank inputs fall back: Id to the default id, Title to
 * Id, and Boot to null.
 */
using System;

namespace GameRunner;

/// <summary>Immutable naming and initial geometry for a built game shell.</summary>
public sealed class ShellConfig
{
    /// <summary>
    /// Keep these arguments nonblank, because a blank id would read Default.Id while Default is
    /// still null.
    /// </summary>
    public static readonly ShellConfig Default=new("dramatoric","Dramatoric",null,ViewportSize.Default);
    public ShellConfig(string id,string title,string? boot,ViewportSize? viewport=null,string? gateway=null)
    {
        Id=string.IsNullOrWhiteSpace(id)?Default.Id:id.Trim();
        Title=string.IsNullOrWhiteSpace(title)?Id:title.Trim();
        Boot=string.IsNullOrWhiteSpace(boot)?null:boot.Trim();
        Viewport=viewport??ViewportSize.Default;
        Gateway=NormalizeGateway(gateway);
    }
    public string Id{get;}
    public string Title{get;}
    public string? Boot{get;}
    public ViewportSize Viewport{get;}
    public string? Gateway{get;}
    static string? NormalizeGateway(string? value)
    {
        if(string.IsNullOrWhiteSpace(value))return null;
        if(!Uri.TryCreate(value.Trim(),UriKind.Absolute,out var uri)||(uri.Scheme!=Uri.UriSchemeHttps&&(uri.Scheme!=Uri.UriSchemeHttp||!uri.IsLoopback))||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0) throw new FormatException("shell gateway must be HTTPS (or loopback HTTP) without credentials, query, or fragment");
        return uri.AbsoluteUri;
    }
}

/// <summary>The token grid used by UI controls: the cell size and the facing turn step in degrees.</summary>
public sealed class GridConfig
{
    /// <summary>
    /// Zero or negative values fall back to a 1.0 cell and a 45-degree turn.
    /// </summary>
    public GridConfig(double cell, double turn = 45.0) { Cell = cell > 0 ? cell : 1.0; Turn = turn > 0 ? turn : 45.0; }
    public double Cell { get; }
    public double Turn { get; }
}
