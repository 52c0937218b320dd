// Stand-in for the signature web service and the GPKI OCSP responder, which can't be had here.
// Case N's files are the files of the folder DATA/N; uploads are joined into DATA/N/upload.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SignService
{
    public static class SignServiceHost
    {
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            string data = builder.Configuration["data"];
            X509Certificate2 ca = X509CertificateLoader.LoadPkcs12FromFile(
                builder.Configuration["ca"], builder.Configuration["capassword"], X509KeyStorageFlags.Exportable);
            Dictionary<string, string> users = List(builder.Configuration["users"])
                .Select(u => u.Split(':', 2)).ToDictionary(u => u[0], u => u[1]);
            OcspResponder ocsp = new OcspResponder(ca, List(builder.Configuration["revoked"]));
            ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
            ConcurrentDictionary<string, string> lastUpload = new ConcurrentDictionary<string, string>();
            ConcurrentDictionary<string, SortedDictionary<string, byte[]>> parts =
                new ConcurrentDictionary<string, SortedDictionary<string, byte[]>>();

            // The folder of case N, or null when N is unknown or its folder holds no file.
            string CaseDir(string shoriNo)
            {
                string dir = Path.Combine(data, shoriNo ?? "");
                return shoriNo?.Length > 0 && Directory.Exists(dir) && Directory.GetFiles(dir).Length > 0 ? dir : null;
            }
            string User(HttpContext context) => tokens[context.Request.Headers.Authorization.ToString()];

            WebApplication app = builder.Build();
            app.Use(async (context, next) =>
            {
                string path = context.Request.Path;
                if (path != "/login" && path != "/ocsp" && !tokens.ContainsKey(context.Request.Headers.Authorization.ToString()))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next(context);
            });

            app.MapPost("/login", async (HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                string userid = form["userid"];
                if (userid == null || !users.TryGetValue(userid, out string password) || password != form["password"])
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }
                string token = "Bearer " + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                tokens[token] = userid;
                context.Response.Headers.Authorization = token;
                return Results.Ok();
            });

            app.MapGet("/list", (HttpContext context) =>
            {
                string dir = CaseDir(context.Request.Query["shoriNo"]);
                if (dir == null)
                {
                    return Results.BadRequest();
                }
                return Results.Text(string.Concat(Directory.GetFiles(dir).Order().Select(f => Path.GetFileName(f) + "\n")));
            });

            app.MapGet("/download", (HttpContext context) =>
            {
                string shoriNo = context.Request.Query["shoriNo"];
                string dir = CaseDir(shoriNo);
                if (dir == null)
                {
                    return Results.BadRequest();
                }
                MemoryStream zip = new MemoryStream();
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
                string filename = context.Request.Query["filename"];
                return Results.File(zip.ToArray(), "application/zip", string.IsNullOrEmpty(filename) ? shoriNo + ".zip" : filename);
            });

            app.MapPost("/upload", async (HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                string shoriNo = form["shoriNo"];
                string dir = CaseDir(shoriNo);
                IFormFile upfile = form.Files["upfile"];
                if (dir == null || upfile == null)
                {
                    return Results.BadRequest();
                }
                string user = User(context);
                SortedDictionary<string, byte[]> received =
                    parts.GetOrAdd(user + "/" + shoriNo, _ => new SortedDictionary<string, byte[]>(StringComparer.Ordinal));
                using (MemoryStream part = new MemoryStream())
                {
                    await upfile.CopyToAsync(part);
                    lock (received)
                    {
                        received[Path.GetFileName(upfile.FileName)] = part.ToArray();
                    }
                }
                string fileInfo = form["fileInfo"];
                if (fileInfo != "end." && fileInfo != "Not divided.")
                {
                    return Results.Ok();
                }
                parts.TryRemove(user + "/" + shoriNo, out _);
                if (!int.TryParse(form["fileNum"], out int fileNum) || received.Count != fileNum)
                {
                    return Results.BadRequest();
                }
                // A divided upload's parts are named NAME.0001, NAME.0002, ...; they are joined into NAME.
                string name = Path.GetFileName(upfile.FileName);
                if (fileInfo == "end.")
                {
                    name = Path.GetFileNameWithoutExtension(name);
                }
                string upload = Directory.CreateDirectory(Path.Combine(dir, "upload")).FullName;
                await File.WriteAllBytesAsync(Path.Combine(upload, name), received.Values.SelectMany(b => b).ToArray());
                lastUpload[user] = upload;
                return Results.Ok();
            });

            app.MapGet("/cert", () => Results.Bytes(ca.RawData, "application/pkix-cert"));

            app.MapPost("/confirm", async (HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                string kind = form["kind"];
                string status = form["status"];
                if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(status) || !lastUpload.TryGetValue(User(context), out string upload))
                {
                    return Results.BadRequest();
                }
                await File.WriteAllTextAsync(Path.Combine(upload, "confirm.txt"), kind + " " + status + "\n");
                return Results.Ok();
            });

            app.MapPost("/ocsp", async (HttpContext context) =>
            {
                using (MemoryStream request = new MemoryStream())
                {
                    await context.Request.Body.CopyToAsync(request);
                    return Results.Bytes(ocsp.Respond(request.ToArray()), "application/ocsp-response");
                }
            });
            return app;
        }

        private static string[] List(string value)
        {
            return (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
