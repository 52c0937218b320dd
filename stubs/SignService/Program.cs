// Stand-in for the signature web service and the GPKI OCSP responder, which can't be had here.
// dotnet run --project stubs/SignService -- --urls http://127.0.0.1:5080 --data DIR --ca CA.p12 --capassword PW --users user:pass[,user:pass] [--revoked HEXSERIAL[,HEXSERIAL]]
SignService.SignServiceHost.Build(args).Run();
