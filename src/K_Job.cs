/*
 * Holds one job step's run record as strings and turns its packed date, time and duration text
 * into DateTime values and an hh:mm:ss label. GetDateDebut parses RunDate and RunTime, GetDateFin
 * adds RunDuration to that start, and DureeLibelle formats the same duration for display. RunDate
 * and RunTime must be set before either date method is called, and GetDateDebut writes RunTime
 * back in its padded form.
 */
using System;

namespace QuaviTro
{
    public class K_Job
    {
        private string _jobId;
        private string _jobName;
        private string _stepId;
        private string _stepName;
        private string _runStatus;
        private string _runDate;
        private string _runTime;
        private string _runDuration;
        private string _message;
        private string _isEnabled;
        private string _progFrequence;
        private string _progDebut;
        private string _categoryName;

        public K_Job()
        {
        }

        #region Class properties

        public string JobId
        {
            get { return _jobId; }
            set { _jobId = value; }
        }

        public string JobName
        {
            get { return _jobName; }
            set { _jobName = value; }
        }

        public string StepId
        {
            get { return _stepId; }
            set { _stepId = value; }
        }

        public string StepName
        {
            get { return _stepName; }
            set { _stepName = value; }
        }

        public string RunStatus
        {
            get { return _runStatus; }
            set { _runStatus = value; }
        }

        public string RunDate
        {
            get { return _runDate; }
            set { _runDate = value; }
        }

        public string RunTime
        {
            get { return _runTime; }
            set { _runTime = value; }
        }

        public string RunDuration
        {
            get { return _runDuration; }
            set { _runDuration = value; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        public string IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        public string ProgFrequence
        {
            get { return _progFrequence; }
            set { _progFrequence = value; }
        }

        public string ProgDebut
        {
            get { return _progDebut; }
            set { _progDebut = value; }
        }

        public string CategoryName
        {
            get { return _categoryName; }
            set { _categoryName = value; }
        }
        #endregion
        
        #region Class methods
        /// <summary>
        /// RunDate is read as eight digits, yyyyMMdd. A shorter or non-numeric value makes
        /// Substring or int.Parse throw, and an impossible date makes the DateTime constructor
        /// throw.
        /// </summary>
        public DateTime GetDateDebut()
        {
            //Car si on veut recreer une datetime a partir des donn?es du sql, il a une astuce a faire
            int Annee = int.Parse(_runDate.Substring(0, 4));
            int Mois = int.Parse(_runDate.Substring(4, 2));
            int Jour = int.Parse(_runDate.Substring(6, 2));
            // Pads with leading zeros and keeps the last six characters, so a time stored without
            // its leading zero still reads as HHmmss: "93005" becomes "093005", giving 09:30:05.
            // The padded value is written back to the field, and padding it again later gives the
            // same result.
            _runTime = "000000" + _runTime;
            _runTime = _runTime.Substring(_runTime.Length - 6, 6);
            int heure = int.Parse(_runTime.Substring(0, 2));
            int minute = int.Parse(_runTime.Substring(2, 2));
            int seconde = int.Parse(_runTime.Substring(4, 2));
            DateTime DateDebut = new DateTime(Annee, Mois, Jour, heure, minute, seconde);
            return DateDebut;
        }

        public DateTime GetDateFin()
        {
            //Meme chose : si temps = 0 : cet a dire job jamais lance, on met une valeur pour eviter les problem
            string _duration = "000000" + _runDuration;
            // Only the last six digits are read, as HHmmss.
            _duration = _duration.Substring(_duration.Length - 6, 6);
            // A zero duration becomes one second, so the end always falls after the start. For
            // example, "130" pads to "000130" and gives 1 minute 30 seconds, while "0" gives 1
            // second.
            if( int.Parse(_duration) == 0) { _duration = "000001"; }
            int hour = int.Parse(_duration.Substring(0, 2));
            int minute = int.Parse(_duration.Substring(2, 2));
            int second = int.Parse(_duration.Substring(4, 2));
            // The start is recomputed here, so GetDateFin can be called on its own. The three
            // additions are independent, so their order does not change the result.
            DateTime _DateDebut = this.GetDateDebut();
            DateTime _DateFin = _DateDebut.AddSeconds(second);
            _DateFin = _DateFin.AddMinutes(minute);
            _DateFin = _DateFin.AddHours(hour);
            return _DateFin;
        }

        public string DureeLibelle()
        {
            string _duration = "000000" + _runDuration;
            _duration = _duration.Substring(_duration.Length - 6, 6);
            // Same padding and zero rule as GetDateFin, so the label matches the end date: "130"
            // shows 00:01:30 and "0" shows 00:00:01.
            if (int.Parse(_duration) == 0) { _duration = "000001"; }
            string hour = _duration.Substring(0, 2);
            string minute = _duration.Substring(2, 2);
            string second = _duration.Substring(4, 2);
            return hour + ":" + minute + ":" + second;
        }
    #endregion
    }

}
