using System;
using System.Data.SqlClient;

namespace Zalvario.Meep.Connector.Avid {

  /// <summary>
  ///   Class to read and write OAuth2 access token in sql server table
  /// </summary>
  class AccessToken {
    public string Token { get; set; }
    public DateTime Expiration { get; set; }
    public string Database { get; set; }


    /// <summary>
    ///   Read the last-saved access token and expiration
    /// </summary>
    /// <param name="conx"></param>
    /// <param name="expiration"></param>
    /// <returns></returns>
    public static string Get(SqlConnection conx, out DateTime expiration) {
      // Only the row with the latest Expiration is read, so if several rows exist the newest token
      // wins.
      var commandText = "Select top 1 Token, Expiration from " + AvidDeployment.AvidAccessTokenTable + " Order by Expiration Desc";
      var result = "";
      // With no saved row the token is empty and expiration is DateTime.MinValue, which reads as
      // already expired.
      expiration = DateTime.MinValue;
      using (var command = conx.CreateCommand()) {
        if (conx.State != System.Data.ConnectionState.Open)
          conx.Open();
        command.CommandText = commandText;
        using (var reader = command.ExecuteReader()) {
          if (reader.Read()) {
            expiration = (DateTime)reader["Expiration"];
            // Trim drops padding around the stored token; a null Token column would make this cast
            // throw.
            result = ((string)reader["Token"]).Trim();
          }
          reader.Close();
        }
      }
      return result;
    }


    /// <summary>
    ///   Save an access token and expiration
    /// </summary>
    /// <param name="conx"></param>
    /// <param name="token"></param>
    /// <param name="expiration"></param>
    /// <returns></returns>
    public static bool Save(SqlConnection conx, string token, DateTime expiration) {
      // Delete then insert keeps at most one token row, but both statements run without a
      // transaction, so a failed insert leaves the table empty.
      var commandText = ""
        + "delete " + AvidDeployment.AvidAccessTokenTable + " " + Environment.NewLine
        + "insert into " + AvidDeployment.AvidAccessTokenTable + " (Expiration, Token)" + Environment.NewLine
        + "  values (@expiration, @token)" + Environment.NewLine
        + " SELECT @@ROWCOUNT" + Environment.NewLine;
      using (var command = conx.CreateCommand()) {
        if (conx.State != System.Data.ConnectionState.Open)
          conx.Open();
        command.CommandText = commandText;
        command.Parameters.AddWithValue("@expiration", expiration);
        command.Parameters.AddWithValue("@token", token);
        // @@ROWCOUNT here counts the insert, so anything but 1 reports failure instead of
        // throwing.
        var rows = (int)command.ExecuteScalar();
        if (rows != 1)
          return false;
      }
      return true;
    }

  } //AccessToken

}
