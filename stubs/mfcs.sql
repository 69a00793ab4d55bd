-- Stand-in for the MFCS/win database tables, in their plainest form: only the columns that
-- the adapter reads. MFCSCONF.mdb holds Fermenter and Variable, MFCSBDIR.mdb BatchDirectory,
-- each batch database ProcessData; one SQLite file may hold them all.
CREATE TABLE Fermenter (FermTag TEXT, FermId INTEGER);
CREATE TABLE Variable (VarTag TEXT, VarFermId INTEGER);
-- BDirBatchTag first: the adapter reads column 0 of SELECT * as the batch id.
CREATE TABLE BatchDirectory (BDirBatchTag TEXT, BDirFermId INTEGER, BDirBatchStatus INTEGER,
    BDirStartTimeGMT INTEGER, BDirFinishTimeGMT INTEGER, BDirDBName TEXT, BDirDBDirectory TEXT);
CREATE TABLE ProcessData (PDatAVarTag TEXT, PDatValue REAL, PDatTimeGMT INTEGER, PDatAVarProperty INTEGER);
