// Build step for Mono, which lacks the .NET 4.7 DPI members of Windows Forms: rewrites the built
// assembly in place so that Control.DeviceDpi reads 96 and the DpiChanged/DpiChangedAfterParent
// subscriptions, with their DpiChangedEventHandler delegates, are dropped. Writes nothing when
// nothing is left to rewrite.
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System;
using System.IO;
using System.Linq;

static class DpiPatch{
 const string Forms="System.Windows.Forms.",Handler=Forms+"DpiChangedEventHandler";
 static int Main(string[] args){
  var path=args[0];int count=0;
  using(var module=ModuleDefinition.ReadModule(path,new ReaderParameters{InMemory=true,ReadingMode=ReadingMode.Immediate,ReadSymbols=File.Exists(Path.ChangeExtension(path,".pdb"))})){
   foreach(var type in module.GetTypes()){
    // A cached delegate of a lambda that captures nothing lives in a field of the handler type.
    foreach(var field in type.Fields.Where(f=>f.FieldType.FullName==Handler)){field.FieldType=module.TypeSystem.Object;count++;}
    foreach(var method in type.Methods.Where(m=>m.HasBody)){
     var il=method.Body.GetILProcessor();var before=count;
     foreach(var i in method.Body.Instructions.ToArray()){
      if(!(i.Operand is MethodReference m)||!m.DeclaringType.FullName.StartsWith(Forms))continue;
      if(m.Name=="get_DeviceDpi"){Set(i,OpCodes.Pop);il.InsertAfter(i,il.Create(OpCodes.Ldc_I4,96));count++;}
      else if(m.Name=="add_DpiChanged"||m.Name=="add_DpiChangedAfterParent"){Set(i,OpCodes.Pop);il.InsertAfter(i,il.Create(OpCodes.Pop));count++;}
      // The delegate's target stays on the stack and is dropped with a null handler in its place;
      // the ldftn before it would name a method whose DpiChangedEventArgs Mono cannot load.
      else if(i.OpCode.Code==Code.Newobj&&m.DeclaringType.FullName==Handler){var ldftn=i.Previous.OpCode.Code==Code.Ldftn;if(ldftn)Set(i.Previous,OpCodes.Nop);Set(i,OpCodes.Pop);il.InsertAfter(i,il.Create(OpCodes.Ldnull));if(!ldftn)il.InsertAfter(i,il.Create(OpCodes.Pop));count++;}
     }
     // Short branches are widened and then shortened again where they still fit.
     if(count>before){method.Body.SimplifyMacros();method.Body.OptimizeMacros();}
    }
   }
   if(count>0)module.Write(path,new WriterParameters{WriteSymbols=module.HasSymbols});
  }
  Console.WriteLine("DpiPatch: "+count+" rewrite(s) in "+path);
  return 0;
 }
 static void Set(Instruction i,OpCode code){i.OpCode=code;i.Operand=null;}
}
