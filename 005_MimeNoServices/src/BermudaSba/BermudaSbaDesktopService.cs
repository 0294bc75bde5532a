using MimeNo.Engine.Bermuda.SbaV1;
using System;
using System.Threading;
namespace MimeNo.Services.BermudaSba;public sealed class BermudaSbaDesktopService:IBermudaSbaDesktopService{public SbaWorkbookSnapshot Load(string path,CancellationToken token)=>new BermudaSbaWorkbookReader().Read(path,token);public BermudaSbaResultPackage Calculate(SbaWorkbookSnapshot snapshot,CancellationToken token,IProgress<SbaProgress>? progress){BermudaSbaWorkbookReader.VerifyUnchanged(snapshot,token);return new BermudaSbaEngine().Calculate(snapshot.Input,progress,token);}public void Export(string path,SbaWorkbookSnapshot snapshot,BermudaSbaResultPackage result,CancellationToken token)=>BermudaSbaResultExporter.Export(path,snapshot,result,token);}
