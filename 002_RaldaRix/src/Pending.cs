// Temporary declarations (issue 2, item 7): names that later issues write, with exactly the members
// their callers use and bodies that throw NotImplementedException naming the issue. Each block is
// deleted when its issue writes the real name; none may remain when that issue is resolved.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RaldaRix.Models;
using RaldaRix.Services;
