/*
 * Holds serializable settings: four strings and a flag named for the teacher guide; the class has
 * no behaviour.
 */
using System;
using Zenject;

namespace TalreLin.AccountServices.TeacherAccess
{
   public class TeacherWeb
   {
      [Serializable]
      public class Settings
      {
         public string home;
         public string teacherGuide;
         public bool enableTeacherGuide;
         public string explorationTeacherGuide;
         public string contactForm;
      }
   }
}
